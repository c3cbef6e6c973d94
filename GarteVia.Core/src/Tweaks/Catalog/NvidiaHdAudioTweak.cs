using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// Turns off the separate "NVIDIA High Definition Audio" device on GPUs that have one
/// (desktop cards, hybrid-laptop dGPUs). It competes with the real audio device and can
/// eject connected headphones; Windows' audio API and the NVENC encoders the clip tweaks
/// need don't live on it. Undone by enabling the same device again.
/// </summary>
public sealed class NvidiaHdAudioTweak : DeclarativeTweak
{
    /// <summary>
    /// Vendor 10DE is matched at the start of the instance id; the ListDevices prefix and the
    /// StartsWith check both use it.
    /// </summary>
    public const string InstancePrefix = @"HDAUDIO\FUNC_01&VEN_10DE";

    /// <summary>
    /// The trailing "**" lets the declared target cover every device instance under the prefix.
    /// </summary>
    public override IReadOnlyList<TargetPattern> DeclaredTargets =>
        [new TargetPattern($"device.enabled:{InstancePrefix}**".ToUpperInvariant())];

    /// <summary>
    /// The prefix is checked again, ignoring case, so a device returned by ListDevices outside the
    /// prefix is never disabled. With no matching device this returns no changes.
    /// </summary>
    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context) =>
        [.. context.Machine.Devices.ListDevices(InstancePrefix)
            .Where(d => d.InstanceId.StartsWith(InstancePrefix, StringComparison.OrdinalIgnoreCase))
            .Select(d => (ChangeSpec)new DeviceEnabledChange(
                d.InstanceId,
                d.FriendlyName.Length > 0 ? d.FriendlyName : "NVIDIA High Definition Audio",
                Enabled: false))];
}
