using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// Disable every currently-enabled PnP device whose instance ID starts with any of the
/// given prefixes.
/// Maps to <see cref="DeviceEnabledChange"/> rather than driver install/remove.
/// </summary>
public sealed class DevicePrefixDisableTweak : DeclarativeTweak
{
    /// <summary>
    /// Prefixes are matched as given by the device listing; an empty list declares no targets and
    /// describes no changes.
    /// </summary>
    public required IReadOnlyList<string> Prefixes { get; init; }

    /// <summary>
    /// Each prefix becomes an upper-cased "device.enabled:PREFIX**" pattern, so "pci\ven_10de"
    /// declares DEVICE.ENABLED:PCI\VEN_10DE**.
    /// </summary>
    public override IReadOnlyList<TargetPattern> DeclaredTargets
        => [.. Prefixes.Select(p => new TargetPattern(("device.enabled:" + p + "**").ToUpperInvariant()))];

    /// <summary>
    /// A device matched by two overlapping prefixes appears once, compared case-insensitively by
    /// instance ID; devices already disabled give no change.
    /// </summary>
    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context)
        => [.. Prefixes
            .SelectMany(p => context.Machine.Devices.ListDevices(p))
            .Where(d => d.Enabled)
            .DistinctBy(d => d.InstanceId, StringComparer.OrdinalIgnoreCase)
            .Select(d => (ChangeSpec)new DeviceEnabledChange(d.InstanceId, d.FriendlyName, false))];
}
