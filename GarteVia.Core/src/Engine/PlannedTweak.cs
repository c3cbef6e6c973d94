using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Engine;

/// <summary>
/// One tweak as the engine will actually treat it right now: its real effective risk at this machine and
/// this audience, and the ordered changes it would make. The risk is resolved (restore-point profile,
/// verified Secure Boot, user override), which is why the preview shows what will happen rather than what
/// the recipe claims.
/// </summary>
public sealed record PlannedTweak(
    TweakId Id,
    string Name,
    Risk EffectiveRisk,
    Impact Impact,
    RestartKind Restart,
    string HonestyNote,
    IReadOnlyList<SideEffect> SideEffects,
    IReadOnlyList<PlannedChange> Changes,
    IReadOnlyList<string>? WhatCanHappen = null,
    TweakWarnings Warnings = TweakWarnings.None,
    string? ImpactLabel = null,
    string? Summary = null,
    string? Technical = null)
{
    /// <summary>
    /// What this would affect, said plainly. Falls back to an empty list when the plan carries none.
    /// </summary>
    public IReadOnlyList<string> Consequences =>
        WhatCanHappen ?? System.Array.Empty<string>();

    /// <summary>The badge word ("Recommended", "Optional", "Advanced", "Dangerous").</summary>
    public string Label => ImpactLabel ?? TweakText.Display(Impact);
}
