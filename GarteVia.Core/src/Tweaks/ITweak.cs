using GarteVia.Core.Engine;
using GarteVia.Core.Licensing;
using GarteVia.Core.Localization;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Tweaks;

/// <summary>
/// A tweak: a recommendation whose changes are described in the primitives of
/// GarteVia.Core.Changes and applied, reverted and verified by the engine.
///
/// A tweak is a recommendation, not the change. <see cref="DescribeChangesAsync"/> returns the plan;
/// the engine executes it.
/// </summary>
public interface ITweak
{
    TweakId Id { get; }
    TweakCategory Category { get; }
    string Name { get; }
    string ShortDescription { get; }
    TweakDetails Details { get; }

    /// <summary>The apply-time impact, as shown in the UI and reports.</summary>
    Impact Impact { get; }

    /// <summary>Security/boot risk of the change.</summary>
    Risk Risk { get; }

    /// <summary>The risk of the change on the given machine.</summary>
    Risk EffectiveRisk(SystemInfo system);

    /// <summary>Whether and how the setting takes effect.</summary>
    RestartKind Restart { get; }

    TweakPhase Phase { get; }
    TweakFlags Flags { get; }
    IReadOnlyList<string> Keywords { get; }

    /// <summary>
    /// The tweak's definition version. Bump it when Apply/Revert/Verify change semantics.
    /// </summary>
    int DefinitionVersion { get; }

    /// <summary>
    /// The target shapes this tweak is allowed to write to.
    /// </summary>
    IReadOnlyList<TargetPattern> DeclaredTargets { get; }

    /// <summary>Applicability for the panel and the per-tweak explanation.</summary>
    Applicability IsApplicable(SystemInfo system);

    /// <summary>The writes the tweak makes, authored as the primitives they are. A tweak states what it
    /// changes here; the engine applies it.</summary>
    ValueTask<IReadOnlyList<GarteVia.Core.Changes.ChangeSpec>> DescribeChangesAsync(
        TweakContext context, CancellationToken cancellationToken);

    /// <summary>
    /// The members from here on have defaults, so a tweak overrides only the traits it needs.
    /// </summary>
    string? CardDescription => null;

    TweakBenefit? Benefit => null;

    IReadOnlyList<string> WhatCanHappen => [];

    IReadOnlyList<GameTitle> DoesntHelpIn => [];

    TweakTab Tab => TweakTab.None;

    TweakWarnings Warnings => TweakWarnings.None;

    TweakSource? Source => null;

    /// <summary>The plan tier the tweak belongs to; derived from its risk when no plan names it.</summary>
    TweakTier Tier => Plans.TierOf(Id) ?? TweakTiers.ByRisk(Risk);

    /// <summary>
    /// Without an override every option shares the tweak's single tier.
    /// </summary>
    TweakTier TierFor(string option) => Tier;

    DateOnly Added => TweakDates.FirstRelease;

    /// <summary>
    /// A tweak added on the NewSince date itself still counts as new.
    /// </summary>
    bool IsNew => Added >= TweakDates.NewSince;

    /// <summary>
    /// Only RestartKind.Restart needs a reboot; every other restart kind gives false.
    /// </summary>
    bool NeedsReboot => Restart == RestartKind.Restart;

    /// <summary>
    /// Shown when DescribeChangesAsync has nothing to write on this machine.
    /// </summary>
    string NoChangesReason => Loc.T("This PC doesn't have this setting.");

    /// <summary>
    /// Null means nothing blocks the tweak; a string gives the reason it can't run.
    /// </summary>
    string? Blocker(TweakContext context) => null;

    ManualSetting? Manual(SystemInfo system) => null;

    string? StatusNote(TweakContext context) => null;

    string? ExclusiveGroup => null;

    IReadOnlyList<PostAction> PostActions => [];

    TweakChoice? Choice => null;
}
