using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Machine;

/// <summary>One node of the OS's device tree, with its parent, driver service, class and ids.</summary>
public sealed record DeviceNode(
    string InstanceId,
    string ParentId,
    string Service,
    string Class,
    string Name,
    IReadOnlyList<string> HardwareIds,
    IReadOnlyList<string> CompatibleIds,
    bool Removable,
    Guid? ContainerId,
    bool Started)
{
    /// <summary>The container id of devices built into the computer itself.</summary>
    public static readonly Guid PcContainer = new("00000000-0000-0000-ffff-ffffffffffff");

    /// <summary>
    /// Optional and init-only, so positional construction leaves it null and DisplayName falls back
    /// to Name.
    /// </summary>
    public string? ProductName { get; init; }

    /// <summary>The product name when known, else the device name.</summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(ProductName) ? ProductName : Name;

    /// <summary>
    /// A null ContainerId never matches, so devices without a container count as outside the PC.
    /// </summary>
    public bool InPcContainer => ContainerId == PcContainer;
}

/// <summary>Reads the OS's device model.</summary>
public interface IDeviceReader
{
    /// <summary>
    /// Each entry reports wake capability separately for logon, AC and battery.
    /// </summary>
    IReadOnlyList<DevicePowerFacts> ListPowerManagedDevices();
    /// <summary>
    /// A null result means the power-saving state could not be determined.
    /// </summary>
    bool? ReadPowerSaving(string instanceName);
    /// <summary>Every device the OS has code for; prefix narrows to a class or instance family.</summary>
    IReadOnlyList<DeviceFacts> ListDevices(string instanceIdPrefix);
    /// <summary>
    /// A null result means the enabled state could not be determined.
    /// </summary>
    bool? ReadEnabled(string instanceId);

    /// <summary>The whole device tree. Default none.</summary>
    IReadOnlyList<DeviceNode> ListDeviceTree()
    {
        // Readers that cannot walk the tree inherit this and report no nodes instead of failing.
        return Array.Empty<DeviceNode>();
    }
}
