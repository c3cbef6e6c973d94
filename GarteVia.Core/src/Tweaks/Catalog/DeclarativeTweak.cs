using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.Licensing;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// A tweak that is nothing but plain data (settings to write), with its target list declared for
/// the engine. Non-generic, so the whole catalog assembles into one
/// <c>IReadOnlyList&lt;ITweak&gt;</c> with no casts.
/// </summary>
public abstract class DeclarativeTweak : ITweak
{
    public required TweakId Id { get; init; }
    public required TweakCategory Category { get; init; }

    public required string Name { get; init; }
    public required string ShortDescription { get; init; }
    /// <summary>
    /// Shorter lead-in for the card surface (tiles are narrow); null falls back to
    /// ShortDescription.
    /// </summary>
    public string? CardDescription { get; init; }
    public required TweakDetails Details { get; init; }

    public required Impact Impact { get; init; }
    /// <summary>What 100% means on this tile; null falls back to Impact's generic labels.</summary>
    public TweakBenefit? Benefit { get; init; }
    public required Risk Risk { get; init; }
    public Risk? LaptopRisk { get; init; }
    public RestartKind Restart { get; init; }
    public TweakWarnings Warnings { get; init; }
    public TweakSource Source { get; init; }

    public TweakTab Tab { get; init; }

    /// <summary>
    /// An explicit plan entry for the Id wins; otherwise the tier follows Risk.
    /// </summary>
    public TweakTier Tier => Plans.TierOf(Id) ?? TweakTiers.ByRisk(Risk);

    /// <summary>Free/Pro for this choice; by default <see cref="Tier"/>.</summary>
    public virtual TweakTier TierFor(string? option) => Tier;
    public TweakFlags Flags { get; init; }
    /// <summary>Picker choices, or null.</summary>
    public virtual TweakChoice? Choice => null;
    public Func<SystemInfo, Applicability>? AppliesWhen { get; init; }

    /// <summary>
    /// Set when this tweak can't be applied right now. Returns the reason, or null when applicable.
    /// </summary>
    public Func<TweakContext, string?>? BlockedWhen { get; init; }

    /// <summary>The reason <see cref="BlockedWhen"/> gives for this context, or null if applicable.</summary>
    public string? Blocker(TweakContext context) => BlockedWhen?.Invoke(context);
    public Func<SystemInfo, ManualSetting>? ManualWhen { get; init; }

    /// <summary>The manual step for this PC, or null if the tweak needs no manual change.</summary>
    public ManualSetting? Manual(SystemInfo system) => ManualWhen?.Invoke(system);

    /// <summary>
    /// Extra note shown when this tweak is already applied; null falls back to the generic note.
    /// </summary>
    public virtual string? StatusNote(TweakContext context) => null;

    /// <summary>
    /// Mutually exclusive tweaks share a group: enabling one replaces the other.
    /// </summary>
    public string? ExclusiveGroup { get; init; }

    /// <summary>Games in which this tweak doesn't help.</summary>
    public IReadOnlyList<GameTitle> DoesntHelpIn { get; init; } = [];

    /// <summary>What you might notice; rendered verbatim (product copy, not localized per key).</summary>
    public IReadOnlyList<string> WhatCanHappen { get; init; } = [];

    public Risk EffectiveRisk(SystemInfo system)
    {
        ArgumentNullException.ThrowIfNull(system);
        // LaptopRisk overrides Risk only on laptop-like systems and only when set; otherwise Risk
        // holds everywhere.
        return system.IsLaptopLike && LaptopRisk is { } laptop ? laptop : Risk;
    }

    public Applicability IsApplicable(SystemInfo system)
    {
        ArgumentNullException.ThrowIfNull(system);
        // Without AppliesWhen the tweak applies to every system.
        return AppliesWhen?.Invoke(system) ?? Applicability.Yes;
    }

    public ValueTask<IReadOnlyList<ChangeSpec>> DescribeChangesAsync(
        TweakContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Describe is synchronous, so the result is wrapped without awaiting; the cancellation
        // token is not used.
        return ValueTask.FromResult(Describe(context));
    }

    /// <summary>
    /// Must only produce changes within DeclaredTargets, since the engine cross-checks against
    /// them.
    /// </summary>
    protected abstract IReadOnlyList<ChangeSpec> Describe(TweakContext context);

    /// <summary>Every managed location this tweak writes; the engine's cross-check uses it.</summary>
    public abstract IReadOnlyList<TargetPattern> DeclaredTargets { get; }

    public IReadOnlyList<string> Keywords { get; init; } = [];
    /// <summary>
    /// Defaults to the first release date unless a tweak sets its own.
    /// </summary>
    public DateOnly Added { get; init; } = TweakDates.FirstRelease;
    /// <summary>
    /// Starts at 1 for every definition unless a tweak sets it.
    /// </summary>
    public int DefinitionVersion { get; init; } = 1;
    public IReadOnlyList<PostAction> PostActions { get; init; } = [];
    /// <summary>Shown when the definition changes nothing on this PC.</summary>
    public string NoChangesReason { get; init; } = "This PC doesn't have this setting.";

    /// <summary>Rollout phase; <see cref="TweakPhase.Default"/> unless a tweak declares otherwise.</summary>
    public TweakPhase Phase { get; init; } = TweakPhase.Default;
}
