namespace GarteVia.Core.Machine;

/// <summary>
/// The writing half. Kept separate from <see cref="IMachineReader"/> so that
/// what a step reads and what it writes are distinct.
/// </summary>
public interface IMachineWriter
{
    /// <summary>
    /// Each writer member mirrors a reader member of the same name, so a step can read back what it
    /// wrote through the matching reader.
    /// </summary>
    IRegistryWriter Registry { get; }
    IPowerWriter Power { get; }

    /// <summary>
    /// Changes to a RUNNING session — processes, services, driver state set
    /// live.
    /// </summary>
    ILiveSettings Live { get; }
    INetworkAdapterWriter Network { get; }
    IDeviceWriter Devices { get; }
    IBootElementWriter Boot { get; }
    IDnsWriter Dns { get; }
    IGameFileWriter GameFiles { get; }
    INvidiaSettingsWriter Nvidia { get; }

    /// <summary>See <see cref="IMachineReader.NvidiaEcc"/>.</summary>
    INvidiaEccWriter NvidiaEcc => NoNvidiaEcc.Instance;
    /// <summary>
    /// Unlike NvidiaEcc, the members from here down have no default and must be implemented by
    /// every writer.
    /// </summary>
    IScheduledTaskWriter ScheduledTasks { get; }
    ITcpSettingsWriter Tcp { get; }
    IStorageSettingsWriter Storage { get; }
    IFirewallWriter Firewall { get; }

}
