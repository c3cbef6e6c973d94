using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// Disables the NVIDIA Virtual Audio Device (service <c>nvvad_WaveExtensible</c>), the extra
/// sound device the NVIDIA driver/App installs for streaming sound to an NVIDIA SHIELD.
/// Found by its service name rather than its display name.
/// </summary>
public sealed class NvidiaVirtualAudioTweak : DeclarativeTweak
{
    /// <summary>
    /// Matched case-insensitively against each device's service name, so a renamed or translated
    /// display name still finds the device.
    /// </summary>
    const string Service = "nvvad_WaveExtensible";

    /// <summary>
    /// Declares every device as a possible target, because which instance IDs the service owns is
    /// only known once the device tree is read.
    /// </summary>
    public override IReadOnlyList<TargetPattern> DeclaredTargets
        => [new("device.enabled:**".ToUpperInvariant())];

    /// <summary>
    /// Every matching device is disabled, whether or not it is already disabled; a blank display
    /// name falls back to a fixed label.
    /// </summary>
    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context)
        => [.. context.Machine.Devices.ListDeviceTree()
            .Where(d => string.Equals(d.Service, Service, StringComparison.OrdinalIgnoreCase))
            .Select(d => (ChangeSpec)new DeviceEnabledChange(d.InstanceId,
                string.IsNullOrWhiteSpace(d.DisplayName) ? "NVIDIA Virtual Audio Device" : d.DisplayName, false))];
}
