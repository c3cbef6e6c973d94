/*
 * Decides whether a later latency run against a target beat an earlier one. Compare rejects pairs
 * whose host (ignoring case) or adapter medium differ, or where either run got fewer than two
 * replies. Otherwise it reads each run's Statistics once and checks the change in average against
 * a noise threshold built from both standard deviations and reply counts. Each outcome is returned
 * as a verdict plus localized display text.
 */
using System;
using System.Globalization;
using GarteVia.Core.Localization;

namespace GarteVia.Core.NetworkTests;

public enum PingVerdict
{
    Improved,
    Worse,
    Unchanged,
    NotComparable
}

/// <summary>
/// Compares two runs against the same target on the same network connection type. The threshold is twice the
/// standard error of the difference between the two averages, floored at 2 ms, so normal run-to-run noise
/// doesn't read as a change.
/// </summary>
public static class PingComparison
{
    public static (PingVerdict Verdict, string Note) Compare(PingResult before, PingResult after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        if (!string.Equals(before.Host, after.Host, StringComparison.OrdinalIgnoreCase)
            || before.AdapterMedium != after.AdapterMedium)
        {
            return (PingVerdict.NotComparable,
                Loc.T("Not comparable: the target or the network connection (Wi-Fi/Ethernet) changed between the two tests."));
        }

        var a = before.Statistics;
        var b = after.Statistics;
        // Two or more replies is what makes From fill in StdDev, so the null-forgiving reads below
        // cannot hit a missing value.
        if (a.Received < 2 || b.Received < 2)
        {
            return (PingVerdict.NotComparable, Loc.T("Not comparable: one of the tests got too few replies."));
        }

        var delta = b.Average!.Value - a.Average!.Value;
        // Example: both runs with StdDev 10 ms over 10 replies give 2·√(10 + 10) ≈ 8.9 ms; very
        // steady runs fall to the 2 ms floor.
        var noise = Math.Max(2.0, 2.0 * Math.Sqrt(
            (a.StdDev!.Value * a.StdDev.Value) / a.Received +
            (b.StdDev!.Value * b.StdDev.Value) / b.Received));

        var beforeText = a.Average!.Value.ToString("0", CultureInfo.InvariantCulture);
        var afterText = b.Average!.Value.ToString("0", CultureInfo.InvariantCulture);
        // A change exactly equal to the threshold still counts as unchanged.
        if (Math.Abs(delta) <= noise)
        {
            return (PingVerdict.Unchanged,
                Loc.T($"Average {beforeText} ms → {afterText} ms: no real change (differences under {noise.ToString("0.#", CultureInfo.InvariantCulture)} ms are normal variation)."));
        }

        // Lower average latency is better, so a negative delta means Improved.
        return delta < 0
            ? (PingVerdict.Improved, Loc.T($"Average {beforeText} ms → {afterText} ms: {(-delta).ToString("0", CultureInfo.InvariantCulture)} ms lower."))
            : (PingVerdict.Worse, Loc.T($"Average {beforeText} ms → {afterText} ms: {delta.ToString("0", CultureInfo.InvariantCulture)} ms higher. Network conditions change from minute to minute; try again."));
    }
}
