namespace GarteVia.Core.Input;

/// <summary>One reading of the mouse's reporting rate.</summary>
public sealed record PollingResult(int Hz, int? Setting, bool Steady, int Reports, TimeSpan Moving);

/// <summary>
/// The reporting rate a mouse is really using, found from the report timestamps alone.
/// </summary>
public static class PollingRate
{
    /// <summary>The rates at which a mouse is normally set.</summary>
    public static readonly IReadOnlyList<int> Settings = [125, 250, 500, 1000, 2000, 4000, 8000];

    /// <summary>Longer than this between two reports the mouse is treated as not moving.</summary>
    public static readonly TimeSpan Gap = TimeSpan.FromMilliseconds(40);

    /// <summary>Long enough to count reports against.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Returns null when there is not enough movement to tell, for the reading could then only be noise.
    /// Uses the 75th percentile of the windows.
    /// </summary>
    public static PollingResult? Analyse(IReadOnlyList<long> reports, long ticksPerSecond)
    {
        ArgumentNullException.ThrowIfNull(reports);
        if (reports.Count < 2 || ticksPerSecond <= 0)
        {
            return null;
        }

        // Gap and window are turned into timestamp ticks once, e.g. 40 ms at 10,000,000 ticks a
        // second is 400,000 ticks.
        var gap = (long)(Gap.TotalSeconds * ticksPerSecond);
        var window = (long)(Window.TotalSeconds * ticksPerSecond);
        var rates = new List<double>();
        long moving = 0;
        var counted = 0;

        // Each continuous run of movement is cut into stretches of a quarter of a second, every
        // report counted once, which turns the timestamps into reports a second.
        var start = 0;
        // Running to reports.Count lets the last run be closed like any other, after the final
        // report.
        for (var i = 1; i <= reports.Count; i++)
        {
            if (i < reports.Count && reports[i] - reports[i - 1] <= gap)
            {
                continue;
            }

            var end = reports[i - 1];
            // Runs shorter than one window are skipped entirely and add nothing to Reports or
            // Moving.
            if (end - reports[start] >= window)
            {
                moving += end - reports[start];
                counted += i - start;
                var first = start;
                // Only whole windows are counted; the tail of a run shorter than a window gives no
                // rate.
                for (var t = reports[start]; t + window <= end; t += window)
                {
                    var n = 0;
                    while (first < i && reports[first] < t + window)
                    {
                        n++;
                        first++;
                    }

                    rates.Add(n / Window.TotalSeconds);
                }
            }

            start = i;
        }

        if (rates.Count == 0)
        {
            return null;
        }

        rates.Sort();
        // The 75th percentile leans toward the faster windows, e.g. with 5 sorted rates it takes
        // index 3.
        var hz = rates[(int)Math.Floor((rates.Count - 1) * 0.75)];
        var typical = rates[(rates.Count - 1) / 2];
        // Steady means at least 80% of windows lie within 10% of the median.
        var steady = rates.Count(r => Math.Abs(r - typical) <= typical * 0.1) >= rates.Count * 0.8;
        // A setting matches within 15%, e.g. 940 Hz gives 1000; if none lies that close, Setting
        // is null.
        var setting = Settings.Where(s => Math.Abs(hz - s) <= s * 0.15).Cast<int?>().FirstOrDefault();
        return new PollingResult((int)Math.Round(hz), setting, steady, counted, TimeSpan.FromSeconds((double)moving / ticksPerSecond));
    }
}
