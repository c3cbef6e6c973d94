using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// Disables services by writing <c>Start = 4</c> under the service's key, for each service whose
/// <c>Start</c> value is present as a DWORD.
/// </summary>
public sealed class ServiceStartTweak : DeclarativeTweak
{
    /// <summary>The "Disabled" start type.</summary>
    public const uint Disabled = 4;

    /// <summary>The service names this tweak disables.</summary>
    public required IReadOnlyList<string> Services { get; init; }

    /// <inheritdoc/>
    public override IReadOnlyList<TargetPattern> DeclaredTargets => [.. Services.Select(s => new TargetPattern(ForbiddenTargets.ServiceStartTarget(s)))];

    /// <inheritdoc/>
    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context) =>
        [.. Services.Select(Key)
                    .Where(key => context.Machine.Registry.Read(key, "Start").Value is RegistryValue.DWord)
                    .Select(key => (ChangeSpec)new RegistryValueChange(key, "Start", new RegistryValue.DWord(Disabled)))];

    /// <summary>A service's configuration key.</summary>
    public static RegistryPath Key(string service) => RegistryPath.Parse($@"HKLM\SYSTEM\CurrentControlSet\Services\{service}", RegistryViewKind.Native64);
}
