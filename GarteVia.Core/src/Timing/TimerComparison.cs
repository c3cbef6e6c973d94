using System.Globalization;
using GarteVia.Core.Localization;

namespace GarteVia.Core.Timing;

/// <summary>
/// Compares a Sleep(1) test with an earlier one. The threshold is twice the standard error of the difference
/// between the two averages, floored at 0.05 ms, so normal run-to-run noise doesn't read as a change.
/// </summary>
public static class TimerComparison
{
    public static (TimerVerdict Verdict, string Note) Compare(TimerTestResult before, TimerTestResult after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        var a = before.Statistics;
        var b = after.Statistics;
        var delta = b.Average - a.Average;
        var aSd = a.StdDev(before.Samples);
        var bSd = b.StdDev(after.Samples);
        var noise = Math.Max(0.05, 2 * Math.Sqrt(aSd * aSd / Math.Max(1, a.Count) + bSd * bSd / Math.Max(1, b.Count)));
        var beforeText = TimerStatistics.TwoDecimals(a.Average);
        var afterText = TimerStatistics.TwoDecimals(b.Average);
        // A change exactly equal to the threshold still counts as noise; a lower average is better.
        if (Math.Abs(delta) <= noise)
            return (TimerVerdict.WithinNoise,
                Loc.T($"Sleep(1) {beforeText} ms → {afterText} ms: no real change (differences under {noise.ToString("0.00", CultureInfo.InvariantCulture)} ms are normal variation)."));
        return delta < 0
            ? (TimerVerdict.Better, Loc.T($"Sleep(1) {beforeText} ms → {afterText} ms: {TimerStatistics.TwoDecimals(-delta)} ms shorter."))
            : (TimerVerdict.Worse, Loc.T($"Sleep(1) {beforeText} ms → {afterText} ms: {TimerStatistics.TwoDecimals(delta)} ms longer."));
    }
}
