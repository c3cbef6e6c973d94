namespace GarteVia.Core.Machine;

/// <summary>
/// A live source of truth about the machine: registry, power, network, devices,
/// boot configuration and more. It keeps the steps that read it testable,
/// because they read what the machine says rather than remembering what they
/// wrote.
/// </summary>
public interface IMachineReader
{
    /// <summary>
    /// Registry, power, network and devices carry no default, so every reader must supply them.
    /// </summary>
    IRegistryReader Registry { get; }
    /// <summary>
    /// Power plans can be looked up by name; a name matching nothing surfaces as
    /// PowerSchemeNotFoundException.
    /// </summary>
    IPowerReader Power { get; }
    INetworkAdapterReader Network { get; }
    IDeviceReader Devices { get; }

    /// <summary>Bcdedit boot configuration.</summary>
    IBootElementReader Boot { get; }

    /// <summary>DNS client per-interface server assignments.</summary>
    IDnsReader Dns { get; }

    /// <summary>On-disk game files the NVIDIA steps read and edit.</summary>
    IGameFileReader GameFiles { get; }

    /// <summary>The NVIDIA driver's own settings surface.</summary>
    INvidiaSettingsReader Nvidia { get; }

    /// <summary>GPU memory error correction. Defaults to
    /// <c>NoNvidiaEcc.Instance</c>, so an implementation that does not override
    /// it still compiles. A target with ECC overrides this with a real reader.</summary>
    INvidiaEccReader NvidiaEcc => NoNvidiaEcc.Instance;

    /// <summary>Attached displays.</summary>
    IDisplayReader Displays { get; }

    /// <summary>Scheduled tasks.</summary>
    IScheduledTaskReader ScheduledTasks { get; }

    /// <summary>TCP global settings (<c>netsh int tcp set global</c>).</summary>
    ITcpSettingsReader Tcp { get; }

    /// <summary>Per-volume storage settings (<c>fsutil 8dot3name</c>, <c>fsutil behavior</c>).</summary>
    IStorageSettingsReader Storage { get; }

    /// <summary>Windows Defender Firewall state, per profile.</summary>
    IFirewallReader Firewall { get; }

}
