namespace GarteVia.Core.Machine;

/// <summary>
/// One device's state, as Windows reports it: the PnP instance ID and its
/// container, the power-management flag, and whether the device itself is started.
/// </summary>
public sealed record DevicePowerFacts
{
    /// <summary>The MSPower_DeviceEnable WMI row's instance name (the key for enabling).</summary>
    public required string InstanceName { get; init; }

    /// <summary>The PnP instance ID, e.g. PCI\VEN_8086&amp;DEV_9DEF and subsystem, revision, class.</summary>
    public required string PnpInstanceId { get; init; }

    /// <summary>
    /// Empty when Windows reports no name; the default is empty rather than null.
    /// </summary>
    public string FriendlyName { get; init; } = string.Empty;

    /// <summary>The PnP class, e.g. USB.</summary>
    public string Class { get; init; } = string.Empty;

    /// <summary>Whether Windows reports the device as removable.</summary>
    public bool Removable { get; init; }

    /// <summary>In the computer's own container, not an external device's.</summary>
    public bool InPcContainer { get; init; }

    /// <summary>
    /// Null when no parent was reported.
    /// </summary>
    public string? ParentInstanceId { get; init; }

    /// <summary>MSPower_DeviceEnable.Enable; true lets Windows power the device down.</summary>
    public bool PowerSavingEnabled { get; init; }

    /// <summary>Whether the device is started.</summary>
    public bool Started { get; init; } = true;
}

/// <summary>A device's instance ID, friendly name and whether it is enabled.</summary>
public sealed record DeviceFacts(string InstanceId, string FriendlyName, bool Enabled);
