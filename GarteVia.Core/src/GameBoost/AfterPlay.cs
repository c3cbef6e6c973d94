/*
 * Builds an end-of-session report for a game and renders it for display. Summarize turns the play
 * window, thermal samples and two process snapshots taken before and after play into an
 * AfterPlaySummary. It drops system helpers and caller-ignored names, then picks up to three
 * programs that appear to have started during play, plus the busiest remaining program. When
 * either snapshot is missing or no positive time was played, only duration and heat are reported.
 * Lines and Advice then turn a summary into labelled rows and an optional advice paragraph.
 */
using GarteVia.Core.Localization;
using GarteVia.Core.Measure;
using GarteVia.Core.Monitoring;

namespace GarteVia.Core.GameBoost;

public sealed record AfterPlaySummary(
    string Game,
    DateTimeOffset Started,
    TimeSpan Played,
    ThermalSummary? Heat,
    IReadOnlyList<BusyProgram> StartedDuringPlay,
    BusyProgram? Busiest);

public static class AfterPlay
{
    /// <summary>
    /// Minimum CPU percent for a newly started program to be listed; BusyPercent is the separate
    /// floor for the busiest program.
    /// </summary>
    public const double StartedPercent = 0.5;
    public const double BusyPercent = 5d;

    public static AfterPlaySummary Summarize(string game, DateTimeOffset started, DateTimeOffset ended,
        IReadOnlyList<ThermalSample> heat, IReadOnlyList<ProcessReading>? before, IReadOnlyList<ProcessReading>? after,
        int cores, IReadOnlyCollection<string>? ignore)
    {
        ArgumentNullException.ThrowIfNull(heat);
        ArgumentNullException.ThrowIfNull(ignore);

        // Reversed or equal timestamps clamp to zero, so a clock jump never yields a negative
        // duration.
        var played = ended > started ? ended - started : TimeSpan.Zero;
        if (before is null || after is null || played <= TimeSpan.Zero)
            return new AfterPlaySummary(game, started, played, Thermals.Summarize(heat), [], null);

        // Helpers matches names case-insensitively; how ignore matches depends on the collection
        // the caller passes.
        var others = BusyPrograms.Between(before, after, played, cores).Where(p => !Helpers.Contains(p.Name) && !ignore.Contains(p.Name)).ToList();
        var earlier = before.Select(r => (r.Id, r.Name)).ToHashSet();
        // A program counts as new only if no after-snapshot process with its name (matched
        // case-insensitively) has an (Id, Name) pair found in the before snapshot. That pair
        // lookup is exact-case. Matches are sorted by CPU and the top three kept.
        var began = others
            .Where(p => p.CpuPercent >= StartedPercent && after.Where(r => r.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase)).All(r => !earlier.Contains((r.Id, r.Name))))
            .OrderByDescending(p => p.CpuPercent).Take(3).ToList();
        // The busiest program may also appear in the started list; one at 4.9 % yields null.
        var busiest = others.OrderByDescending(p => p.CpuPercent).FirstOrDefault(p => p.CpuPercent >= BusyPercent);

        return new AfterPlaySummary(game, started, played, Thermals.Summarize(heat), began, busiest);
    }

    public static IReadOnlyList<(string Label, string Value, bool Hot)> Lines(AfterPlaySummary summary)
    {
        ArgumentNullException.ThrowIfNull(summary);

        var rows = new List<(string, string, bool)> { (Loc.T("Played"), Duration(summary.Played), false) };
        if (summary.Heat is { } heat) rows.AddRange(Thermals.Lines(heat));
        // The started row always appears and is marked hot whenever something is listed.
        rows.Add(summary.StartedDuringPlay.Count == 0
            ? (Loc.T("Started while you played"), Loc.T("Nothing busy"), false)
            : (Loc.T("Started while you played"), string.Join(", ", summary.StartedDuringPlay.Select(Share)), true));
        if (summary.Busiest is { } busiest)
            rows.Add((Loc.T("Busiest other program"), Share(busiest), busiest.CpuPercent >= 10));
        return rows;
    }

    public static string? Advice(AfterPlaySummary summary)
    {
        ArgumentNullException.ThrowIfNull(summary);

        var notes = new List<string>();
        if (summary.Heat is { } heat && Thermals.Advice(heat) is { } n) notes.Add(n);
        if (summary.StartedDuringPlay.Count > 0)
            notes.Add(Loc.T("Programs that start in the middle of a game can cause stutters. If one is an updater or a sync app, pause it or set it to run when you're not playing."));
        // Returns null rather than an empty string when there is nothing to advise.
        return notes.Count == 0 ? null : string.Join(" ", notes);
    }

    /// <summary>
    /// Whole units are truncated: 59.9 minutes gives "59 min", and 90 minutes gives TotalHours 1.5,
    /// shown as "1 h 30 min".
    /// </summary>
    public static string Duration(TimeSpan played)
        => played.TotalMinutes < 1 ? Loc.T("less than a minute")
         : played.TotalHours < 1 ? Loc.T($"{(int)played.TotalMinutes} min")
         : Loc.T($"{(int)played.TotalHours} h {played.Minutes} min");

    /// <summary>
    /// CPU is shown with at most one decimal in the current culture, e.g. 12.34 becomes "12.3".
    /// </summary>
    private static string Share(BusyProgram p) => Loc.T($"{p.DisplayName} ({p.CpuPercent.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture)} %)");

    /// <summary>
    /// System and own-app process names excluded from both lists, compared case-insensitively.
    /// </summary>
    private static readonly HashSet<string> Helpers = new(StringComparer.OrdinalIgnoreCase)
    {
        "svchost", "RuntimeBroker", "dllhost", "backgroundTaskHost", "conhost", "taskhostw",
        "WmiPrvSE", "smartscreen", "SearchFilterHost", "SearchProtocolHost", "audiodg",
        "fontdrvhost", "WUDFHost", "sihost", "ctfmon", "dwm", "csrss", "GarteVia", "Idle", "System Idle Process",
    };
}
