using System.Text.Json;
using System.Text.Json.Serialization;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Profiles;

/// <summary>Memory the quick optimise works from: what it has applied, what it has already offered, the drive facts it last saw and which applied tweaks were changed back by other means. <see cref="WithRun"/> records a run, <see cref="WithCheck"/> records a check and <see cref="WithUndo"/> records an undo.</summary>
public sealed record QuickOptimiseHistory
{
    /// <summary>
    /// Format of the stored file; records built here always carry this value.
    /// </summary>
    public const int CurrentFormat = 1;

    public int Format { get; init; } = CurrentFormat;

    public string AppVersion { get; init; } = string.Empty;

    public DateTimeOffset? LastRunUtc { get; init; }

    public IReadOnlyList<string> Applied { get; init; } = [];

    public IReadOnlyList<string> Offered { get; init; } = [];

    public IReadOnlyList<DriveFact>? Drives { get; init; }

    public DateTimeOffset? CheckedUtc { get; init; }

    public IReadOnlyList<string> ChangedBack { get; init; } = [];

    public bool FromOlderVersion { get; init; }

    public static QuickOptimiseHistory Empty(string appVersion) => new() { AppVersion = appVersion };

    /// <summary>What the page ran: the tweaks it applied and the ones it offered. Applied tweaks count as offered too; a tweak applied again leaves <see cref="ChangedBack"/>. A run that applied nothing only records the offers.</summary>
    /// <returns>This history advanced by one run.</returns>
    public QuickOptimiseHistory WithRun(
        IEnumerable<TweakId> applied, IEnumerable<TweakId> offered, DateTimeOffset now, string appVersion)
    {
        ArgumentNullException.ThrowIfNull(applied);
        ArgumentNullException.ThrowIfNull(offered);
        // An ordinal set, so an id applied twice in one run counts once and ids differing only in
        // case stay distinct.
        var ids = applied.Select(a => a.Value).ToHashSet(StringComparer.Ordinal);
        // Applied ids join the offers here, so a tweak applied without being offered is still
        // recorded as offered.
        var idsAll = Union(Offered, offered.Select(o => o.Value).Concat(ids));
        // A run that applied nothing leaves LastRunUtc, Applied and ChangedBack as they were and
        // only widens Offered.
        return ids.Count == 0
            ? this with { AppVersion = appVersion, Offered = idsAll }
            : this with
            {
                AppVersion = appVersion, LastRunUtc = now, Applied = Union(Applied, ids), Offered = idsAll,
                ChangedBack = ChangedBack.Where(c => !ids.Contains(c)).ToArray(),
            };
    }

    /// <summary>A check of the current state: adds the offers, keeps the drives seen (or the previous ones when none are given), stamps <c>CheckedUtc</c>, and records which applied tweaks were changed back by other means.</summary>
    /// <returns>This history carrying the check.</returns>
    public QuickOptimiseHistory WithCheck(
        IEnumerable<TweakId> offered, IReadOnlyList<DriveFact>? drives, IEnumerable<TweakId> changedBack,
        DateTimeOffset now, string appVersion)
    {
        ArgumentNullException.ThrowIfNull(offered);
        ArgumentNullException.ThrowIfNull(changedBack);
        // Only ids in Applied can be recorded as changed back; any others given in changedBack are
        // dropped.
        var applied = Applied.ToHashSet(StringComparer.Ordinal);
        return this with
        {
            AppVersion = appVersion, Offered = Union(Offered, offered.Select(o => o.Value)), Drives = drives ?? Drives,
            CheckedUtc = now,
            ChangedBack = Union(ChangedBack, changedBack.Select(c => c.Value).Where(applied.Contains)),
        };
    }

    /// <summary>The undo ran: every undone id comes off <see cref="Applied"/> and off <see cref="ChangedBack"/>; <c>LastRunUtc</c> and <see cref="Offered"/> stay as they were.</summary>
    /// <returns>This history without <paramref name="undone"/>.</returns>
    public QuickOptimiseHistory WithUndo(IEnumerable<TweakId> undone, string appVersion)
    {
        ArgumentNullException.ThrowIfNull(undone);
        var ids = undone.Select(u => u.Value).ToHashSet(StringComparer.Ordinal);
        // Besides removing the undone ids, this clears CheckedUtc, so the history reads as
        // unchecked until the next WithCheck.
        return this with
        {
            AppVersion = appVersion, Applied = Applied.Where(a => !ids.Contains(a)).ToArray(),
            ChangedBack = ChangedBack.Where(c => !ids.Contains(c)).ToArray(),
            CheckedUtc = null,
        };
    }

    /// <summary>The IDs this build knows: values that do not parse as a <see cref="TweakId"/> are dropped.</summary>
    /// <returns>The distinct <see cref="TweakId"/> parses of <paramref name="values"/>.</returns>
    public static IReadOnlyList<TweakId> Ids(IEnumerable<string> values) =>
        values.Select(v => TweakId.TryParse(v, out var id) ? (TweakId?)id : null)
            .OfType<TweakId>().Distinct().ToArray();

    /// <summary>
    /// Ordinal distinct and sort make the stored lists deterministic, e.g. ["b","a"] with ["a","c"]
    /// gives ["a","b","c"].
    /// </summary>
    private static IReadOnlyList<string> Union(IEnumerable<string> a, IEnumerable<string> b) =>
        a.Concat(b).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
}
