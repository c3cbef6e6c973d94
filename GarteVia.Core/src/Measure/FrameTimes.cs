using System.Globalization;
using System.IO;
using GarteVia.Core.Localization;

namespace GarteVia.Core.Measure;

/// <summary>What the frame times say, in human terms.</summary>
public static class FrameTimes
{
    /// <summary>Below this there are too few frames for the numbers to mean anything.</summary>
    public const int MinFrames = 100;
    /// <summary>
    /// Frames inside this many milliseconds from the start of a capture are dropped before stutters
    /// are judged, so start-up hitches are not counted.
    /// </summary>
    public const double WarmUpMs = 2000;

    /// <summary>A change under this is treated as noise.</summary>
    public const double Noise = 0.03;
    /// <summary>The noise threshold for the 1% lows.</summary>
    public const double Low1Noise = 0.1;
    /// <summary>The noise threshold for the 0.1% lows.</summary>
    public const double Low01Noise = 0.2;

    /// <summary>The Present-interval columns, in the order they are looked for.</summary>
    static readonly string[] FrameTimeColumns =
    [
        "MsBetweenPresents",
        "FrameTime",
        "msBetweenPresents",
    ];

    /// <summary>The frame times out of a PresentMon CSV. Case and stray space in the header don't
    /// matter. An empty result means no frame-time column was found or no row held a usable
    /// value.</summary>
    public static IReadOnlyList<double> FromPresentMonCsv(TextReader csv)
    {
        ArgumentNullException.ThrowIfNull(csv);

        var header = csv.ReadLine()?.Split(',');
        // Columns are tried in list order and the first name found wins, even when a later name
        // sits further left in the header.
        var interval = header is null
            ? -1
            : FrameTimeColumns.Select(name => Array.FindIndex(header, h =>
                h.Trim().Equals(name, StringComparison.OrdinalIgnoreCase))).FirstOrDefault(i => i >= 0, -1);
        if (interval < 0) return [];

        var ms = new List<double>();
        for (var line = csv.ReadLine(); line is not null; line = csv.ReadLine())
        {
            var cells = line.Split(',');
            // Short rows, unparsable cells and zero or negative values are skipped one by one, so
            // a single bad row never empties the result.
            if (cells.Length > interval
                && double.TryParse(cells[interval], NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                && value > 0)
                ms.Add(value);
        }
        return ms;
    }

    /// <summary>The average frame rate alongside the percentile lows and the stutter count.</summary>
    /// <returns><see langword="null"/> until there are enough frames (<see cref="MinFrames"/>).</returns>
    public static FrameStats? Analyse(IReadOnlyList<double> frameMs)
    {
        ArgumentNullException.ThrowIfNull(frameMs);

        // Frames of 5000 ms or more are left out as pauses rather than frames, so one long hang
        // cannot drag the average down.
        var ms = frameMs.Where(ms => ms is > 0 and < 5000).ToList();
        if (ms.Count < MinFrames) return null;

        var totalMs = ms.Sum();
        var sorted = ms.Order().ToList();
        // The median frame is the yardstick for stutters; with an even count it takes the upper of
        // the two middle values.
        var typical = sorted[sorted.Count / 2];

        // Nearest-rank percentile: for 200 frames, P99 is index ceil(0.99 × 200) − 1 = 197, the
        // fourth-slowest frame.
        double Percentile(double p) =>
            sorted[(int)Math.Clamp(Math.Ceiling(p * sorted.Count) - 1, 0, sorted.Count - 1)];

        var low1 = 1000.0 / Percentile(0.99);
        // P99.9 can't be a number at all under a thousand frames — it would just be the worst frame
        // of the sample. Null rather than 0, because "nothing dropped" and "not enough frames to
        // tell" are not the same.
        var low01 = ms.Count >= 1000 ? 1000.0 / Percentile(0.999) : (double?)null;

        return new FrameStats(
            ms.Count,
            totalMs / 1000.0,
            ms.Count * 1000.0 / totalMs,
            low1,
            low01,
            totalMs / ms.Count,
            ms.Count(m => IsStutter(m, typical)));
    }

    /// <summary>A frame that is more than <c>2.5×</c> the typical one and more than 8 ms over it —
    /// both must hold.</summary>
    internal static bool IsStutter(double ms, double typical) => ms > typical * 2.5 && ms > typical + 8;

    /// <summary>Where, in the captured stretch, each stutter turned up — time from the start of the
    /// capture, judged against the typical frame after <see cref="AfterWarmUp"/>.</summary>
    public static IReadOnlyList<TimeSpan> StutterTimes(IReadOnlyList<double> frameMs, double skipMs = WarmUpMs)
    {
        ArgumentNullException.ThrowIfNull(frameMs);

        var kept = AfterWarmUp(frameMs, skipMs);
        // The median comes only from the frames after warm-up, while the loop below still walks
        // every frame to keep its timestamps right.
        var ms = kept.Where(ms => ms is > 0 and < 5000).Order().ToList();
        if (ms.Count < MinFrames) return [];
        var typical = ms[ms.Count / 2];

        var missing = frameMs.Count - kept.Count;
        var elapsed = 0.0;
        var stutters = new List<TimeSpan>();
        for (var i = 0; i < frameMs.Count; i++)
        {
            // Time is added before the warm-up skip so each stutter is stamped from the very start
            // of the capture and lands at the end of its own frame.
            elapsed += Math.Max(0, frameMs[i]);
            if (i < missing) continue;
            var each = frameMs[i];
            if (each is > 0 and < 5000 && IsStutter(frameMs[i], typical))
                stutters.Add(TimeSpan.FromMilliseconds(elapsed));
        }
        return stutters;
    }

    /// <summary>Drops the frames of the first <paramref name="skipMs"/> milliseconds, so the before
    /// and the after are compared over the same stretch.</summary>
    public static IReadOnlyList<double> AfterWarmUp(IReadOnlyList<double> frameMs, double skipMs = WarmUpMs)
    {
        ArgumentNullException.ThrowIfNull(frameMs);

        var elapsed = 0.0;
        var i = 0;
        // The frame that crosses skipMs is dropped too: with 16 ms frames and 2000 ms, 125 frames
        // go.
        while (i < frameMs.Count && elapsed < skipMs)
        {
            elapsed += Math.Max(0, frameMs[i]);
            i++;
        }
        return [.. frameMs.Skip(i)];
    }

    /// <summary>The relative change from <paramref name="before"/> to <paramref name="after"/>;
    /// 0 when there is nothing to compare against.</summary>
    public static double Change(double before, double after) => before <= 0 ? 0 : (after - before) / before;

    /// <summary>"−12%" / "+3%" / "about the same" (under <paramref name="noise"/>).</summary>
    public static string ChangeText(double change, double noise = Noise) =>
        Math.Abs(change) < noise
            ? Loc.T("about the same")
            : $"{(change > 0 ? "+" : "−")}{Math.Abs(change).ToString("0%", CultureInfo.InvariantCulture)}";
}
