/*
 * Reduces a series of ping samples, with null for each lost packet, to summary latency figures.
 * From drops the nulls and takes loss against the full sample count. Min, max and percentiles come
 * from a sorted copy, while mean, standard deviation and jitter use the replies in arrival order.
 * Summary formats the result as one display line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GarteVia.Core.Localization;

namespace GarteVia.Core.NetworkTests;

/// <summary>
/// Latency statistics over a series of ping samples. Lost packets are passed as null samples.
/// Pure calculation, safe to unit-test.
/// </summary>
public sealed record PingStatistics(
    int Sent,
    int Received,
    double LossPercent,
    double? Min,
    double? Average,
    double? Median,
    double? P95,
    double? Max,
    double? StdDev,
    double? Jitter)
{
    public static PingStatistics From(IReadOnlyList<double?> samples)
    {
        ArgumentNullException.ThrowIfNull(samples);

        var replies = samples.Where(s => s.HasValue).Select(s => s!.Value).ToList();
        var sent = samples.Count;
        // An empty series reports 0% loss instead of dividing by zero.
        var loss = sent == 0 ? 0.0 : 100.0 * (sent - replies.Count) / sent;
        if (replies.Count == 0)
        {
            return new PingStatistics(sent, 0, loss, null, null, null, null, null, null, null);
        }

        var sorted = replies.OrderBy(v => v).ToList();
        var avg = replies.Average();

        // Divides by n − 1 (sample deviation), so a single reply leaves StdDev null.
        double? stdDev = replies.Count > 1
            ? Math.Sqrt(replies.Sum(x => (x - avg) * (x - avg)) / (replies.Count - 1))
            : null;

        // Jitter is the mean gap between consecutive replies as received, skipping lost ones: 10,
        // 30, 20 gives (20 + 10) / 2 = 15 ms.
        double? jitter = replies.Count > 1
            ? replies.Zip(replies.Skip(1)).Average(p => Math.Abs(p.Second - p.First))
            : null;

        return new PingStatistics(
            Sent: sent,
            Received: replies.Count,
            LossPercent: loss,
            Min: sorted[0],
            Average: avg,
            Median: Percentile(sorted, 50),
            P95: Percentile(sorted, 95),
            Max: sorted[^1],
            StdDev: stdDev,
            Jitter: jitter);
    }

    /// <summary>True if nothing answered at all (host blocks pings or is offline).</summary>
    public bool NoReplies => Received == 0;

    /// <summary>One-line display text; falls back to a warning when no replies arrived.</summary>
    public string Summary => NoReplies
        ? Loc.T("This host doesn't answer pings (common). Try another target.")
        : Loc.T($"Average {Average:0} ms · jitter {(Jitter.HasValue ? Jitter.Value.ToString("0.0", CultureInfo.InvariantCulture) + " ms" : Loc.T("n/a"))} · loss {LossPercent.ToString("0.#", CultureInfo.InvariantCulture)}% · min {Min:0} / max {Max:0} ms");

    private static double Percentile(List<double> sorted, int p)
    {
        // Nearest rank without interpolation: P95 of 10 values is index ceil(9.5) − 1 = 9, the
        // maximum. The median of 4 values is index 1, the lower middle.
        var rank = (int)Math.Ceiling(p / 100.0 * sorted.Count) - 1;
        return sorted[Math.Clamp(rank, 0, sorted.Count - 1)];
    }
}
