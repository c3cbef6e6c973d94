using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Engine;

/// <summary>What a run would change, what it leaves out and why, before anything is changed.</summary>
public sealed record ChangePlan(
    PlanKind Kind,
    PlanRequest Request,
    IReadOnlyList<PlannedTweak> Tweaks,
    IReadOnlyList<SkippedItem> Skipped,
    IReadOnlyList<DriftItem> Drift,
    string? Blocker,
    IReadOnlyList<string>? Notes)
{
    public bool IsEmpty => Tweaks.Count == 0;

    /// <summary>How many changes the planned tweaks make between them.</summary>
    public int ChangeCount => Tweaks.Sum(t => t.Changes.Count);

    public bool HasHighRisk => Tweaks.Any(t => t.EffectiveRisk >= Risk.High);

    public bool NeedsRestart => Tweaks.Any(t => t.Restart == RestartKind.Restart);

    public string? ProfileId => (Request as ApplyRequest)?.ProfileId;
}
