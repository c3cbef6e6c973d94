using GarteVia.Core.Machine;

namespace GarteVia.Platform.Engine;

/// <summary>Everything the engine reads from this PC, one part per kind of setting.</summary>
public sealed record MachineReader(
    IRegistryReader Registry,
    IPowerReader Power,
    INetworkAdapterReader Network,
    IDeviceReader Devices,
    IBootElementReader Boot,
    IDnsReader Dns,
    IGameFileReader GameFiles,
    INvidiaSettingsReader Nvidia,
    IDisplayReader Displays,
    IScheduledTaskReader ScheduledTasks,
    ITcpSettingsReader Tcp,
    IStorageSettingsReader Storage,
    IFirewallReader Firewall,
    INvidiaEccReader NvidiaEcc) : IMachineReader;
