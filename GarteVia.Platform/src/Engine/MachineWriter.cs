using GarteVia.Core.Machine;

namespace GarteVia.Platform.Engine;

/// <summary>Everything the engine changes on this PC, one part per kind of setting.</summary>
public sealed record MachineWriter(
    IRegistryWriter Registry,
    IPowerWriter Power,
    ILiveSettings Live,
    INetworkAdapterWriter Network,
    IDeviceWriter Devices,
    IBootElementWriter Boot,
    IDnsWriter Dns,
    IGameFileWriter GameFiles,
    INvidiaSettingsWriter Nvidia,
    IScheduledTaskWriter ScheduledTasks,
    ITcpSettingsWriter Tcp,
    IStorageSettingsWriter Storage,
    IFirewallWriter Firewall,
    INvidiaEccWriter NvidiaEcc) : IMachineWriter;
