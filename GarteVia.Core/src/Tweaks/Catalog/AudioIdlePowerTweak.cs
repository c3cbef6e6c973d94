using System.Collections.Immutable;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// Stops audio devices dropping into a low-power state when idle. Under each audio driver's
/// PowerSettings key, the port class idle times become 0 (idle detection off) and the idle power
/// state D0 (full power). Drivers without a PowerSettings key are left alone.
/// </summary>
public sealed class AudioIdlePowerTweak : DeclarativeTweak
{
    /// <summary>The class key of sound, video and game controllers.</summary>
    public static readonly RegistryPath ClassRoot = RegistryPath.Parse(
        @"HKLM\SYSTEM\CurrentControlSet\Control\Class\{4d36e96c-e325-11ce-bfc1-08002be10318}", RegistryViewKind.Native64);

    /// <summary>The three port class power values, each a 4-byte binary value.</summary>
    private static readonly string[] Values = ["ConservationIdleTime", "PerformanceIdleTime", "IdlePowerState"];

    private static readonly ImmutableArray<byte> Zero = [0, 0, 0, 0];

    /// <summary>
    /// The driver keys vary per PC, so they are declared by shape: any driver key's PowerSettings.
    /// </summary>
    public override IReadOnlyList<TargetPattern> DeclaredTargets =>
        [.. Values.Select(v => new TargetPattern($"registry.value:{ClassRoot}\\*\\PowerSettings\\{v}".ToUpperInvariant()))];

    /// <summary>
    /// Three changes per driver key that has PowerSettings; none when no driver has one.
    /// </summary>
    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context) =>
        [.. context.Machine.Registry.GetSubKeyNames(ClassRoot)
            .Select(k => ClassRoot.Child(k).Child("PowerSettings"))
            .Where(context.Machine.Registry.KeyExists)
            .SelectMany(key => Values.Select(v => (ChangeSpec)new RegistryValueChange(key, v, new RegistryValue.Bin(Zero))))];
}
