using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// A tweak that makes a fixed set of changes with built-in values and needs no picked option.
/// Declared targets are this set, precisely.
/// </summary>
public sealed class FixedChangeTweak : DeclarativeTweak
{
    /// <summary>The changes this tweak makes.</summary>
    public required IReadOnlyList<ChangeSpec> Changes { get; init; }

    /// <summary>
    /// Targets derive from the same list Describe returns, so the two can't drift apart.
    /// </summary>
    public override IReadOnlyList<TargetPattern> DeclaredTargets => Changes.Select(TargetPattern.For).ToList();

    /// <summary>
    /// The context is ignored: the same changes are made on every machine.
    /// </summary>
    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context) => Changes;
}
