using System.Globalization;
using System.Linq;
using GarteVia.Core.Localization;

namespace GarteVia.Core.Timing;

/// <summary>
/// Statistics of Sleep(1) interval measurements — pure functions, testable on any machine.
/// </summary>
public sealed record TimerStatistics(int Count, double Average, double Best, double Worst, double Jitter)
{
    /// <summary>
    /// Builds the statistics from a list of measured intervals: <c>Average</c> is the mean, <c>Best</c> and <c>Worst</c> the minimum and maximum,
    /// <c>Jitter</c> the mean absolute change between adjacent samples.
    /// </summary>
    public static TimerStatistics From(IReadOnlyList<double> samples)
    {
        ArgumentNullException.ThrowIfNull(samples);
        // An empty list returns all zeros rather than letting Average, Min or Max throw.
        if (samples.Count == 0) return new TimerStatistics(0, 0, 0, 0, 0);
        // Jitter example: samples [1, 2, 1.5] give changes 1 and 0.5, so jitter is 0.75. A single
        // sample has no neighbour, so its jitter is 0.
        double jitter = samples.Count > 1 ? samples.Zip(samples.Skip(1), (a, b) => Math.Abs(b - a)).Average() : 0;
        return new TimerStatistics(samples.Count, samples.Average(), samples.Min(), samples.Max(), jitter);
    }

    /// <summary>Sample standard deviation around <c>Average</c>: <c>Sqrt(Sum((x-Average)^2)/(Count-1))</c>.</summary>
    public double StdDev(IReadOnlyList<double> samples)
    {
        ArgumentNullException.ThrowIfNull(samples);
        // Uses this record's Average, so it only matches when given the same samples that built
        // it. With one or no samples the result is 0, because a divisor of Count − 1 would be zero
        // or negative.
        return samples.Count <= 1 ? 0
            : Math.Sqrt(samples.Sum(x => (x - Average) * (x - Average)) / (samples.Count - 1));
    }

    /// <summary>One‑line description: average, worst and jitter with two decimals, and the sample count.</summary>
    public string Summary => Loc.T($"Sleep(1) took {TwoDecimals(Average)} ms on average · worst {TwoDecimals(Worst)} ms · jitter {TwoDecimals(Jitter)} ms ({Count} samples)");

    /// <summary>
    /// Uses the invariant culture so summaries always use a dot decimal, for example 1.25.
    /// </summary>
    internal static string TwoDecimals(double ms) => ms.ToString("0.00", CultureInfo.InvariantCulture);
}
