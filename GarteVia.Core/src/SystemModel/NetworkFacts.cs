namespace GarteVia.Core.SystemModel;

/// <summary>The network as the snapshot found it: the adapters, and which one the default routes go through.</summary>
public sealed record NetworkFacts
{
    public IReadOnlyList<AdapterFacts> Adapters { get; init; } = [];
    public int? DefaultRouteInterfaceIndex { get; init; }
    public int? DefaultRouteV6InterfaceIndex { get; init; }

    /// <summary>The IPv4 default route's next hop.</summary>
    public string? DefaultGateway { get; init; }
}

/// <summary>One network adapter, hidden and virtual ones included.</summary>
public sealed record AdapterFacts
{
    public Guid InterfaceGuid { get; init; }
    public int InterfaceIndex { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;

    /// <summary>Up, Disconnected, Disabled or Not Present.</summary>
    public string Status { get; init; } = string.Empty;
    public string? PnpDeviceId { get; init; }

    /// <summary>NDIS_PHYSICAL_MEDIUM: 9 is Wi-Fi, 14 is Ethernet.</summary>
    public int NdisPhysicalMedium { get; init; }
    public bool Virtual { get; init; }
    public bool HardwareInterface { get; init; }
    public bool Hidden { get; init; }
    public string? LinkSpeed { get; init; }
}
