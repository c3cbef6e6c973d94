using System.Globalization;
using System.Text.RegularExpressions;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Profiles;

/// <summary>
/// Reads the picks of past "Optimise PC" runs out of the log, for versions that kept no history of their own.
/// </summary>
/// <remarks>
/// <para>
/// <b>What a run is.</b> A marker line naming how many Safe tweaks the window showed opens a run, and closes the one before it.
/// The <c>Applied</c> and failed lines that follow count toward the run, up to the number the marker gave.
/// </para>
/// <para>
/// <b>What is a pick.</b> A pick is an <c>Applied</c> line of a run. The first line has to come within fifteen minutes of the
/// marker, and every later line within thirty seconds of the one just before it; no line may come before the marker. A line
/// that breaks this, that comes after the run's count is reached, or whose time cannot be read ends the run. Only runs that
/// applied something are kept.
/// </para>
/// </remarks>
public static partial class QuickOptimiseOlderRuns {
    /// <summary>How long after a run opens its first apply still counts.</summary>
    private static readonly TimeSpan FirstWithin = TimeSpan.FromMinutes(15);

    /// <summary>How long may pass between two applies of a run.</summary>
    private static readonly TimeSpan NextWithin = TimeSpan.FromSeconds(30);

    public sealed record Run(DateTimeOffset StartedUtc, IReadOnlyList<TweakId> Applied);

    /// <summary>Reads the whole log, oldest first.</summary>
    public static IReadOnlyList<Run> Read(IEnumerable<string> logLines) {
        ArgumentNullException.ThrowIfNull(logLines);

        DateTimeOffset? started = null;
        DateTimeOffset? previous = null;
        var expected = 0;
        var seen = 0;
        var applied = new List<TweakId>();
        var runs = new List<Run>();

        void Close() {
            // A run that applied nothing, because every line failed or no id parsed, is dropped
            // here, so only runs with picks reach the history.
            if (started is { } from && applied.Count > 0) runs.Add(new Run(from, [.. applied]));
            started = null;
            applied = [];
        }

        foreach (var raw in logLines) {
            var marker = Marker().Match(raw);
            // A marker whose time cannot be read does not open a run; it is then checked as an
            // ordinary line.
            if (marker.Success && Time(marker.Groups["t"].Value) is { } opened) {
                // A new marker ends the run before it.
                Close();
                started = opened;
                // Clearing this makes the next line measured against the fifteen-minute window
                // from the marker rather than the thirty-second gap.
                previous = null;
                expected = int.Parse(marker.Groups["n"].Value, CultureInfo.InvariantCulture);
                seen = 0;
                continue;
            }

            // After Close, lines are ignored until the next readable marker, so one bad line
            // discards the rest of that run.
            if (started is not { } from) continue;

            var applyMatch = AppliedLine().Match(raw);
            // Match.Empty skips the failed-line pattern once the line is already known to be an
            // apply.
            var failedMatch = applyMatch.Success ? Match.Empty : FailedLine().Match(raw);
            if (!applyMatch.Success && !failedMatch.Success) continue;

            var match = applyMatch.Success ? applyMatch : failedMatch;
            // A line whose time cannot be read ends the run, even if it is a failed line.
            if (Time(match.Groups["t"].Value) is not { } at) { Close(); continue; }

            // An apply past the marker's count, before the run opened, or after the run has gone quiet ends the run.
            if (seen >= expected
                    || (previous is { } last ? at - last > NextWithin : at - from > FirstWithin)
                    || at < from) { Close(); continue; }

            // Failed lines use up the marker's count and move the gap clock, but add no pick.
            seen++;
            previous = at;
            // An Applied line whose id TryParse rejects still counts toward the marker's count.
            if (applyMatch.Success && TweakId.TryParse(match.Groups["id"].Value, out var id)) applied.Add(id);
        }

        // Closes the last run, since no marker follows it.
        Close();
        return runs;
    }

    /// <summary>
    /// Folds the runs into what the settings file keeps. A tweak counts once, however many runs named it, and only while it is
    /// still applied. The offered list adds the tweaks the current plan would change.
    /// </summary>
    public static QuickOptimiseHistory? History(
        IReadOnlyList<Run> runs,
        IReadOnlySet<TweakId> appliedByCombo,
        QuickOptimisePlan picksNow,
        string? appVersion)
    {
        ArgumentNullException.ThrowIfNull(runs);
        ArgumentNullException.ThrowIfNull(appliedByCombo);
        ArgumentNullException.ThrowIfNull(picksNow);
        // With no runs there is nothing to save, and the caller gets null instead of an empty
        // history.
        if (runs.Count == 0) return null;

        // Picks no longer applied by the combo are left out, so Applied only holds tweaks still on
        // when the log is read.
        var picks = runs
            .SelectMany(r => r.Applied)
            .Where(appliedByCombo.Contains)
            .Distinct()
            .ToList();

        // Values are sorted ordinally so the saved lists stay the same for the same input.
        return new QuickOptimiseHistory {
            AppVersion = appVersion,
            LastRunUtc = runs.Max(r => r.StartedUtc),
            Applied = [.. picks.Select(s => s.Value).Order(StringComparer.Ordinal)],
            Offered = [.. picksNow.AllChanges.Select(c => c.Value).Concat(picks.Select(s => s.Value)).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)],
            FromOlderVersion = true,
        };
    }

    /// <summary>
    /// Stamps with no offset are read as UTC, and all times are turned into UTC, so gaps compare on
    /// one clock.
    /// </summary>
    private static DateTimeOffset? Time(string text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var at)
            ? at : null;

    [GeneratedRegex(@"^(?<t>\S+) INF Preview not asked again: the caller showed these (?<n>\d+) Safe tweaks\.$", RegexOptions.CultureInvariant)]
    private static partial Regex Marker();

    [GeneratedRegex(@"^(?<t>\S+) INF Applied (?<id>[a-z0-9][a-z0-9.\-]*) \(\d+ change\(s\)\)\.$", RegexOptions.CultureInvariant)]
    private static partial Regex AppliedLine();

    [GeneratedRegex(@"^(?<t>\S+) WRN Apply of (?<id>\S+) failed", RegexOptions.CultureInvariant)]
    private static partial Regex FailedLine();
}
