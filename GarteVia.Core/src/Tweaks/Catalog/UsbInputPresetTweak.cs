using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// Stops Windows suspending the attached gaming controllers or keyboards and mice of one class:
/// each function's device power management is turned off and, for controllers,
/// EnhancedPowerManagementEnabled is set to 0 under the function's device parameters.
/// </summary>
public sealed class UsbInputPresetTweak : DeclarativeTweak
{
    public const string EnumKey = "HKLM\\SYSTEM\\CurrentControlSet\\Enum";
    public const string EnhancedPowerManagement = "EnhancedPowerManagementEnabled";

    public required UsbInputKind For { get; init; }

    /// <inheritdoc />
    public override IReadOnlyList<TargetPattern> DeclaredTargets => new[]
    {
        new TargetPattern($"device.powerManagement:USB\\**".ToUpperInvariant()),
        For == UsbInputKind.Controller
            ? new TargetPattern($"registry.value:{EnumKey}\\USB\\**\\Device Parameters\\{EnhancedPowerManagement}".ToUpperInvariant())
            : new TargetPattern($"device.powerManagement:HID\\**".ToUpperInvariant())
    };

    /// <summary>Every attached device of this class; none, when there is none.</summary>
    public IReadOnlyList<UsbInputDevice> Devices(IMachineReader machine)
    {
        ArgumentNullException.ThrowIfNull(machine);
        // A fresh array is returned, so callers cannot change the list Find built.
        return [.. InputDevices.Find(machine.Devices.ListDeviceTree(), machine.Devices.ListPowerManagedDevices())
            .Where(d => d.Kind == For)];
    }

    /// <inheritdoc />
    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context)
    {
        // This check runs before any enumeration, so Modern Standby machines never read the device
        // tree.
        if (context.System.Power.IsModernStandby)
        {
            // Nothing is changed on Modern Standby machines.
            return Array.Empty<ChangeSpec>();
        }

        var changes = new List<ChangeSpec>();
        foreach (var device in Devices(context.Machine))
        {
            changes.AddRange(device.PowerNodes.Select(n => new DevicePowerChange(
                n.InstanceName, device.Name + " (" + n.FriendlyName + ")", false)));
            changes.AddRange(device.GameNodes.Select(n => new RegistryValueChange(
                RegistryPath.Parse($"{EnumKey}\\{n.InstanceId}\\Device Parameters", RegistryViewKind.Native64),
                EnhancedPowerManagement, new RegistryValue.DWord(0))));
        }
        return changes;
    }
}
