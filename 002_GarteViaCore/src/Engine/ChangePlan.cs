namespace GarteVia.Core.Engine;

/// <summary>What a run would change, what it leaves out and why, before anything is changed.</summary>
public sealed record ChangePlan(
    PlanKind Kind,
    object Request,
    IReadOnlyList<PlannedTweak> Tweaks,
    IReadOnlyList<SkippedItem> Skipped,
    IReadOnlyList<DriftItem> Drift,
    string? Blocker,
    string? ProfileId);
