using GarteVia.Core.Changes;
using GarteVia.Core.Engine;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// Turns off "Allow the computer to turn off this device to save power" on every USB root hub,
/// the switch on the hub's Power Management tab in Device Manager. Undone by switching it back on.
/// </summary>
public sealed class UsbHubPowerTweak : DeclarativeTweak
{
    /// <summary>Every USB root hub's instance id starts with this, whatever its USB version.</summary>
    public const string InstancePrefix = @"USB\ROOT_HUB";

    /// <summary>
    /// The trailing "**" covers every root hub instance under the prefix.
    /// </summary>
    public override IReadOnlyList<TargetPattern> DeclaredTargets =>
        [new TargetPattern($"device.powerManagement:{InstancePrefix}**".ToUpperInvariant())];

    /// <summary>
    /// One change per root hub that has the power management switch; none when no hub has it.
    /// </summary>
    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context) =>
        [.. context.Machine.Devices.ListPowerManagedDevices()
            .Where(d => d.InstanceName.StartsWith(InstancePrefix, StringComparison.OrdinalIgnoreCase))
            .Select(d => (ChangeSpec)new DevicePowerChange(
                d.InstanceName, d.FriendlyName.Length > 0 ? d.FriendlyName : "USB Root Hub", false))];
}
