using GarteVia.Core.Changes;
using GarteVia.Core.Engine;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// Troubleshooting fix tied to a symptom. It uses the same preview/apply/undo path
/// as every other tweak.
/// </summary>
public sealed class FixTweak : DeclarativeTweak
{
    /// <summary>
    /// Returned as the declared targets, so these must cover everything Build can change.
    /// </summary>
    public required IReadOnlyList<TargetPattern> Targets { get; init; }
    /// <summary>
    /// Run on every Describe call and fully materialised there; it may yield nothing.
    /// </summary>
    public required Func<TweakContext, IEnumerable<ChangeSpec>> Build { get; init; }
    public required string Symptom { get; init; }

    public override IReadOnlyList<TargetPattern> DeclaredTargets => Targets;

    /// <summary>
    /// The spec list is copied out of Build, so a lazy sequence is enumerated only once per call.
    /// </summary>
    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context)
        => [.. Build(context)];
}
