using System.Globalization;
using System.Linq;
using GarteVia.Core.Localization;

namespace GarteVia.Core.Measure;

/// <summary>
/// How a recorded run's heat, speed and power-limit data reads, and what it suggests. Pure: the
/// collection lives in the Windows thermals collector.
///
/// "Fps but better" is measured by the FPS itself, never read from these numbers. A CPU
/// voltage number is not a saving either, so nothing here claims one.
/// </summary>
public static class Thermals
{
    /// <summary>How much of a run counts as "this happened" rather than noise (share).</summary>
    public const double NoteShare = 0.05;

    /// <summary>Under this share of its normal processor speed counts as held back (percent).</summary>
    public const double LimitedBelow = 98d;

    /// <summary>
    /// Returns null for an empty run so callers show nothing rather than a summary of zero samples.
    /// </summary>
    public static ThermalSummary? Summarize(IReadOnlyList<ThermalSample> samples)
    {
        ArgumentNullException.ThrowIfNull(samples);
        if (samples.Count == 0) return null;

        // Share of true among the samples that reported the flag; samples with no reading are left
        // out, so 1 true and 1 false among 10 samples gives 0.5, not 0.1.
        static double? Share(IEnumerable<bool?> values)
        {
            var known = values.Where(v => v.HasValue).Select(v => v!.Value).ToList();
            return known.Count == 0 ? null : known.Count(v => v) / (double)known.Count;
        }

        // Averages only the samples that have a value; null when none do, so a machine without the
        // sensor gets no row.
        static double? Avg(IEnumerable<double?> values)
        {
            var known = values.OfType<double>().ToList();
            return known.Count == 0 ? null : known.Average();
        }

        // GPU temp is degrees Celsius; null when the machine exposed none.
        var gpuMax = samples.Select(s => s.GpuTempC).OfType<double>().DefaultIfEmpty(double.NaN).Max();

        // Each field stays null when no sample carried that reading, and Lines skips null fields.
        return new ThermalSummary(
            Samples: samples.Count,
            GpuMaxTempC: double.IsNaN(gpuMax) ? null : gpuMax,
            GpuAverageClockMhz: Avg(samples.Select(s => s.GpuClockMhz)),
            GpuHeatSlowdownShare: Share(samples.Select(s => s.GpuHeatSlowdown)),
            GpuPowerLimitShare: Share(samples.Select(s => s.GpuPowerLimit)),
            CpuAverageMhz: Avg(samples.Select(s => s.CpuMhz)),
            CpuLimitedShare: Share(samples.Select(s => s.CpuLimitPercent is { } p ? (bool?)(p < LimitedBelow) : null)));
    }

    /// <summary>
    /// The summary as plain rows for the menu window. A row reads as a note when it crossed notice:
    /// the recorder only writes numbers and flags, so the words are made here.
    /// </summary>
    public static IReadOnlyList<(string Name, string Value, bool Note)> Lines(ThermalSummary summary)
    {
        ArgumentNullException.ThrowIfNull(summary);

        // Rows keep the summary's order, and a missing reading gives no row rather than a zero.
        var rows = new List<(string, string, bool)>();
        if (summary.GpuMaxTempC is { } gpu)
            rows.Add((Loc.T("Graphics card temperature"), Loc.T($"up to {gpu:0} °C"), false));
        if (summary.GpuAverageClockMhz is { } gpuMhz)
            rows.Add((Loc.T("Graphics card speed"), Loc.T($"{gpuMhz:0} MHz on average"), false));
        if (summary.GpuHeatSlowdownShare is { } slow)
            rows.Add((Loc.T("Graphics card slowed by heat"), slow > 0 ? Share(slow) : Loc.T("never"),
                slow >= NoteShare));
        // Only shown when it happened at all, and never flagged as a note, because hitting the
        // power limit under full load is expected.
        if (summary.GpuPowerLimitShare is { } limit)
            if (limit > 0) rows.Add((Loc.T("Graphics card at its power limit"), Loc.T($"{Share(limit)} (normal under full load)"), false));
        if (summary.CpuAverageMhz is { } cpu)
            rows.Add((Loc.T("Processor speed"), Loc.T($"{cpu / 1000:0.0} GHz on average"), false));
        if (summary.CpuLimitedShare is { } held)
            rows.Add((Loc.T("Processor held back"), held > 0 ? Share(held) : Loc.T("never"),
                held >= NoteShare));
        return rows;
    }

    /// <summary>
    /// One plain suggestion, or null when nothing showed. A measurement without a suggestion
    /// would just be data; a suggestion nobody can act on is not one.
    /// </summary>
    public static string? Advice(ThermalSummary summary)
    {
        ArgumentNullException.ThrowIfNull(summary);

        var advice = new List<string>();
        // The pattern on a nullable is false for null, so an unknown share never adds advice; 0.05
        // exactly counts.
        if (summary.GpuHeatSlowdownShare is >= NoteShare)
            advice.Add(Loc.T("Your graphics card slowed itself down because of heat. Dust, airflow and its fan curve matter more here than any tweak."));
        if (summary.CpuLimitedShare is >= NoteShare)
            advice.Add(Loc.T("Your processor was held below its normal speed: by heat, a power limit or the power plan. Check its cooler, and try a High performance power plan."));
        // Both suggestions are joined into one paragraph when both apply.
        return advice.Count == 0 ? null : string.Join(" ", advice);
    }

    private static string Share(double share)
    {
        // Rounded to a whole percent, so 0.004 shows as 0%, even though it is above zero and so
        // not shown as "never".
        var whole = Math.Round(share * 100);
        return Loc.T($"{whole.ToString("0", CultureInfo.CurrentCulture)}% of the run");
    }
}
