using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Profiles;

/// <summary>
/// Where the tweaks the last Optimise PC run applied stand now: how many are still on (<see cref="Active"/>), how many of
/// those were changed back (<see cref="ChangedBack"/>), and how many are no longer applied (<see cref="Undone"/>); plus the
/// current default tweaks that no run has offered yet.
/// </summary>
public sealed record QuickOptimiseStatus(
    QuickOptimiseState State,
    DateTimeOffset? LastRunUtc,
    int Active,
    int Total,
    int Undone,
    int ChangedBack,
    // Default tweaks of the current plan that no run offered and that are not applied yet.
    IReadOnlyList<TweakId> NewPicks
) {
    public bool IsOptimised => State == QuickOptimiseState.Optimised;
    /// <summary>
    /// Active leaves out tweaks that were changed back, so one changed-back or undone tweak makes
    /// the run partly active.
    /// </summary>
    public bool IsPartlyActive => IsOptimised && Active < Total;

    public bool HasNewPicks => IsOptimised && NewPicks.Count > 0;

    public static QuickOptimiseStatus NeverRun { get; } = new(QuickOptimiseState.NeverRun, null, 0, 0, 0, 0, []);

    public static QuickOptimiseStatus From(
        QuickOptimiseHistory? history,
        IReadOnlySet<TweakId> appliedByCombo,
        QuickOptimisePlan picksNow)
    {
        ArgumentNullException.ThrowIfNull(appliedByCombo);
        ArgumentNullException.ThrowIfNull(picksNow);

        // A history without LastRunUtc is treated as if no run ever happened.
        if (history?.LastRunUtc is not { } at) return NeverRun;

        var applied = QuickOptimiseHistory.Ids(history.Applied);
        var active = applied.Where(appliedByCombo.Contains).ToList();
        // Only tweaks still applied can count as changed back, so undone ones are not counted
        // twice.
        var backedOut = QuickOptimiseHistory.Ids(history.ChangedBack).Where(active.Contains).ToList();
        var undone = applied.Count - active.Count;

        // With nothing active, ChangedBack is zero and no new picks are offered.
        if (active.Count == 0) return new(QuickOptimiseState.AllUndone, at, 0, applied.Count, undone, 0, []);

        var offered = history.Offered.ToHashSet(StringComparer.Ordinal);
        var appliedSet = applied.ToHashSet();
        // Defaults of the current plan that no run offered and that are not applied yet.
        var newPicks = picksNow.Defaults.SelectMany(p => p.Changes)
            .Where(id => !offered.Contains(id.Value) && !appliedByCombo.Contains(id) && !appliedSet.Contains(id))
            .Distinct().ToList();

        // Example: 5 applied, 4 still on, 1 of them changed back gives Active 3, Total 5, Undone
        // 1, ChangedBack 1.
        return new(QuickOptimiseState.Optimised, at, active.Count - backedOut.Count, applied.Count, undone, backedOut.Count, newPicks);
    }
}
