using GarteVia.Core.Changes;
using GarteVia.Core.Engine;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// A registry value that may carry its own condition. Nothing here runs commands or edits files: the tweak is
/// the list of registry values and how to put the old ones back.
/// </summary>
public sealed record ConditionalValue(
    RegistryValueChange Change,
    Func<SystemModel.SystemInfo, bool>? When = null);

/// <summary>
/// Declares every value as a target but writes only those whose condition holds, so the guard
/// covers writes the current system skips.
/// </summary>
public sealed class ConditionalRegistryTweak : DeclarativeTweak
{
    /// <summary>
    /// An entry with a null When is always written; the others only when their check returns true
    /// for the current system.
    /// </summary>
    public required IReadOnlyList<ConditionalValue> Values { get; init; }

    /// <summary>Every value this tweak may write, every call, so the no-trace guard can pin it.</summary>
    public override IReadOnlyList<TargetPattern> DeclaredTargets =>
        [.. Values.Select(v => TargetPattern.For(v.Change))];

    /// <summary>
    /// Evaluated on each Describe call, so a change in the system info alters the list without
    /// rebuilding the tweak.
    /// </summary>
    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context) =>
        [.. Values.Where(v => v.When is null || v.When(context.System)).Select(v => v.Change)];
}

/// <summary>
/// A tweak made only of values whose key already exists on this Windows, so the tweak never creates
/// a new empty key.
/// </summary>
public sealed class ExistingKeyRegistryTweak : DeclarativeTweak
{
    /// <summary>
    /// The full list is declared even when some keys are missing, so the targets stay the same on
    /// every machine.
    /// </summary>
    public required IReadOnlyList<RegistryValueChange> Values { get; init; }

    /// <summary>Every value this tweak may write, every call, so the no-trace guard can pin it.</summary>
    public override IReadOnlyList<TargetPattern> DeclaredTargets =>
        [.. Values.Select(TargetPattern.For)];

    /// <summary>
    /// A value whose key is absent is dropped instead of written; if no key exists the list is
    /// empty and nothing is written.
    /// </summary>
    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context) =>
        [.. Values.Where(v => context.Machine.Registry.KeyExists(v.Key))];
}
