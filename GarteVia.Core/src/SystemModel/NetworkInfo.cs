using System.Net;
using GarteVia.Core.Localization;

namespace GarteVia.Core.SystemModel;

/// <summary>
/// An adapter reduced to identity and classification. The enumeration index is
/// carried along as well.
/// </summary>
/// <param name="Name">Friendly name at read time (cosmetic; may be localized).</param>
/// <param name="Description">Driver description.</param>
/// <param name="Kind">WiFi when NdisPhysicalMedium is 9, Ethernet when it is 14, otherwise Other.</param>
/// <param name="PnpDeviceId">The PnP device instance id, when the adapter reports one.</param>
public sealed record AdapterInfo(
    Guid InterfaceGuid,
    int InterfaceIndex,
    string Name,
    string Description,
    AdapterKind Kind,
    string? PnpDeviceId);

/// <summary>
/// What the app needs to know about the internet connection.
/// </summary>
/// <remarks>
/// Everything here is pure (network facts -> model): no Win32, no registry,
/// testable anywhere.
/// </remarks>
/// <param name="Active">
/// The adapter the default route goes through. Null when there is no internet
/// route or the route's adapter is not in the enumeration.
/// </param>
/// <param name="Blocker">Why we won't change the adapter, as the user should read it. <c>null</c> when nothing stands in the way.</param>
public sealed record NetworkInfo(AdapterInfo? Active, string? Blocker)
{
    /// <summary>The router's address. Null when unset, unparsable or non-IPv4.</summary>
    public string? Gateway { get; init; }

    /// <summary>
    /// True when the IPv6 default route goes through the same adapter as the
    /// IPv4 one.
    /// </summary>
    public bool HasIPv6Route { get; init; }

    /// <summary>True when the connection is Wi-Fi.</summary>
    public bool IsWifi => Active?.Kind == AdapterKind.WiFi;

    /// <summary>
    /// The active adapter when the connection is Ethernet and nothing blocks it;
    /// <c>null</c> otherwise.
    /// </summary>
    public AdapterInfo? PrimaryEthernet => (Blocker is null && Active?.Kind == AdapterKind.Ethernet) ? Active : null;

    /// <summary>
    /// The active adapter when the connection is Wi-Fi and nothing blocks it;
    /// <c>null</c> otherwise (see <see cref="IsWifi"/>).
    /// </summary>
    public AdapterInfo? PrimaryWifi => (Blocker is null && Active?.Kind == AdapterKind.WiFi) ? Active : null;

    /// <summary>
    /// The one reason the adapter can't be worked on - <c>null</c> means there's
    /// something to work on.
    /// </summary>
    public string? AdapterBlocker => Blocker ?? (Active is null ? Loc.T("No internet connection was found.") : null);

    /// <summary>
    /// Network facts -> <see cref="NetworkInfo"/>.
    ///
    /// Takes <see cref="NetworkFacts"/>, not a probe, so it is testable with
    /// literal facts.
    /// </summary>
    public static NetworkInfo Classify(NetworkFacts facts)
    {
        // HasIPv6Route compares against the IPv4 route's adapter, so it is false whenever Active
        // is null, even if an IPv6 route exists.
        ArgumentNullException.ThrowIfNull(facts);
        string? gateway = IPAddress.TryParse(facts.DefaultGateway, out var g) && g.GetAddressBytes().Length == 4 && !g.Equals(IPAddress.Any) ? g.ToString() : null;
        var network = ClassifyAdapter(facts);
        return network with
        {
            Gateway = gateway,
            HasIPv6Route = network.Active is { } active && facts.DefaultRouteV6InterfaceIndex == active.InterfaceIndex,
        };
    }

    /// <summary>
    /// Every early return carries a blocker. Active is null only when there is no route or the
    /// route's interface index matches no listed adapter.
    /// </summary>
    private static NetworkInfo ClassifyAdapter(NetworkFacts facts)
    {
        // No internet route at all.
        int index;
        // A null route index means there is no default route, so Active stays null and the blocker
        // gives the reason.
        if (facts.DefaultRouteInterfaceIndex is { } i) index = i;
        else return new(null, Loc.T("No internet connection was found."));

        // The route's adapter isn't in the enumeration at all - say so honestly
        // rather than falling through to something that would misclassify.
        if (facts.Adapters.FirstOrDefault(a => a.InterfaceIndex == index) is not { } adapter)
            return new(null, Loc.T("Your internet goes through a connection Windows doesn't list as an adapter; we won't change adapters."));

        // The PnP enumerator: RRAS WAN miniports and Bluetooth PANs pass the
        // medium and hardware checks on their own, so a PCI or USB bus is required too.
        var pciOrUsb = adapter.PnpDeviceId is { } pnp
            && (pnp.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase) || pnp.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase));

        // The driver's own statement, NdisPhysicalMedium.
        var kind = adapter.NdisPhysicalMedium switch
        {
            9 => AdapterKind.WiFi,
            14 => AdapterKind.Ethernet,
            _ => AdapterKind.Other,
        };

        // The adapter is built before the checks below, so even a blocked result still names the
        // adapter the route goes through.
        var info = new AdapterInfo(adapter.InterfaceGuid, adapter.InterfaceIndex, adapter.Name, adapter.Description, kind, adapter.PnpDeviceId);

        // A real adapter is not virtual, is a hardware interface, sits on PCI/USB
        // and reports a Wi-Fi or Ethernet medium.
        if (adapter.Virtual || !adapter.HardwareInterface || !pciOrUsb || kind == AdapterKind.Other)
            return new(info, Loc.T($"Your internet goes through \"{adapter.Description}\"; we won't change the adapters underneath it."));

        // Reaching here means a physical PCI or USB adapter with a Wi-Fi or Ethernet medium, so
        // Blocker is null and PrimaryEthernet or PrimaryWifi can return it.
        return new(info, null);
    }
}
