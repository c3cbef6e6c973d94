using System.Net;
using System.Runtime.InteropServices;
using GarteVia.Core.SystemModel;
using Microsoft.Win32;

namespace GarteVia.Platform.Network;

/// <summary>
/// Reads the network adapter list and the default routes straight from the IP helper API and the registry.
/// </summary>
/// <remarks>
/// <para>
/// Power management and the per-vendor advanced properties (the checksum offloads, "Speed &amp; Duplex", and so on) are deliberately not
/// read here: the settings screens need them on demand, and <c>NetworkAdapters</c> already covers that with a cached script run.
/// </para>
/// </remarks>
internal static partial class NetworkSnapshotReader
{
    // <ws2def.h>: address families.
    const ushort Inet = 2;
    /// <summary>
    /// Windows gives AF_INET6 the value 23.
    /// </summary>
    const ushort Inet6 = 23;

    // MIB_IPFORWARD_ROW2 (netioapi.h) and SOCKADDR_INET (ws2def.h) sizes.
    const int RouteRowSize = 104;
    /// <summary>
    /// Both sizes are fixed by the structs' native layout; the offsets read below rely on them.
    /// </summary>
    const int SockaddrInetSize = 28;

    // IANA ifType of the loopback adapter.
    const uint SoftwareLoopback = 24;

    // HKLM\SYSTEM\CurrentControlSet\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}\{GUID}\Connection\PnPInstanceId
    const string AdapterKeys = @"SYSTEM\CurrentControlSet\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}";

    // MIB_IF_ROW2 (netioapi.h), laid out in full so the table can be walked row by row.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct MibIfRow2
    {
        /// <summary>
        /// Field order and sizes must match the native struct exactly, because rows are walked
        /// using its size.
        /// </summary>
        public ulong InterfaceLuid;             // 0     NET_LUID_LH.Value
        public uint InterfaceIndex;             // 8
        public Guid InterfaceGuid;              // 12
        /// <summary>
        /// The 257-character arrays are IF_MAX_STRING_SIZE + 1.
        /// </summary>
        public unsafe fixed char Alias[257];
        public unsafe fixed char Description[257];
        public uint PhysicalAddressLength;
        public unsafe fixed byte PhysicalAddress[32];
        public unsafe fixed byte PermanentPhysicalAddress[32];
        public uint Mtu;
        public uint Type;                       // IANA_INTERFACE_TYPE
        public int TunnelType;
        public int MediaType;
        public int PhysicalMediumType;
        public int AccessType;
        public int DirectionType;
        /// <summary>
        /// The native side packs several one-bit flags into this single byte.
        /// </summary>
        public byte InterfaceAndOperStatusFlags;
        public int OperStatus;                  // IF_OPER_STATUS
        public int AdminStatus;                 // NET_IF_ADMIN_STATUS
        public int MediaConnectState;           // MEDIA_CONNECT_STATE
        public Guid NetworkGuid;
        public int ConnectionType;              // NET_IF_CONNECTION_TYPE
        public unsafe fixed ulong Speeds[2];    // TransmitLinkSpeed, ReceiveLinkSpeed
        public unsafe fixed ulong Statistics[18];
    }

    [StructLayout(LayoutKind.Sequential)]
    struct MibIfTable2
    {
        /// <summary>
        /// Rows start after this count padded to 8 bytes, which puts the first row at offset 8.
        /// </summary>
        public uint NumEntries;
        // MIB_IF_ROW2 Table[] follows, 8-byte aligned.
    }

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    static extern unsafe uint GetIfTable2Ex(int level, MibIfTable2** table);

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    static extern unsafe void FreeMibTable(void* memory);

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    static extern unsafe uint GetBestRoute2(
        void* interfaceLuid, uint interfaceIndex, byte* source, byte* destination, uint sortOptions, byte* bestRoute, byte* bestSource);

    public static unsafe NetworkFacts? Read()
    {
        // Without an adapter list there is nothing to report, so the routes are not looked up
        // either.
        var adapters = Adapters();
        if (adapters is null) return null;

        // The destinations are documentation-range addresses, so only a default route can match
        // them; the prefix check below confirms that.
        var best = BestDefaultRoute(Inet, IPAddress.Parse("198.51.100.1"));
        var bestV6 = BestDefaultRoute(Inet6, IPAddress.Parse("2001:db8::1"));
        return new NetworkFacts
        {
            Adapters = adapters,
            DefaultRouteInterfaceIndex = best?.InterfaceIndex,
            DefaultRouteV6InterfaceIndex = bestV6?.InterfaceIndex,
            // Only the IPv4 route reports a gateway.
            DefaultGateway = best?.Gateway,
        };
    }

    // ifOperStatus: Up (1), NotPresent (6, e.g. the NIC was disabled), anything else is Disconnected.
    // AdminStatus is 2 for a disabled adapter regardless of the rest — which is what Get-NetAdapter calls "Disabled".
    static unsafe string Status(MibIfRow2* row)
    {
        // Admin status is checked before operational status, so a disabled card reads "Disabled"
        // even when its operational status is Not Present.
        if (row->AdminStatus == 2) return "Disabled";
        return row->OperStatus switch
        {
            1 => "Up",
            6 => "Not Present",
            _ => "Disconnected",
        };
    }

    static string? PnpInstance(Guid guid)
    {
        try
        {
            // The 64-bit view is opened explicitly so the same key is read whatever the process
            // bitness.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var connection = hklm.OpenSubKey($@"{AdapterKeys}\{guid:B}\Connection");
            return connection?.GetValue("PnPInstanceId") as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    static unsafe (int InterfaceIndex, string? Gateway)? BestDefaultRoute(ushort family, IPAddress destination)
    {
        // SOCKADDR_INET (ws2def.h) is 28 bytes in both IP versions; only the family-specific union member differs.
        // MIB_IPFORWARD_ROW2 (netioapi.h) is 104 bytes:
        //   +0 InterfaceLuid, +8 InterfaceIndex, +12 DestinationPrefix (PrefixLength at +40), +44 NextHop.
        byte* destBuf = stackalloc byte[SockaddrInetSize], bestSource = stackalloc byte[SockaddrInetSize], route = stackalloc byte[RouteRowSize];

        // The buffer is cleared so port, flow info and scope ID stay zero.
        new Span<byte>(destBuf, SockaddrInetSize).Clear();
        *(ushort*)destBuf = family;
        var addr = destination.GetAddressBytes();
        // The address sits at offset 4 in sockaddr_in and at offset 8 in sockaddr_in6, after the
        // flow info.
        addr.CopyTo(new Span<byte>(destBuf + (family == Inet ? 4 : 8), addr.Length));

        // Any nonzero return, such as no route to the destination, means there is no default route
        // for that family.
        if (GetBestRoute2(null, 0, null, destBuf, 0, route, bestSource) != 0) return null;

        // A nonzero prefix length means the best route is not a default route.
        if (route[40] != 0) return null;

        // Offset 8 holds InterfaceIndex in MIB_IPFORWARD_ROW2.
        var index = *(uint*)(route + 8);

        string? gateway = null;
        // NextHop is a SOCKADDR_INET union, so its family is checked before reading the IPv4 address.
        if (family == Inet && *(ushort*)(route + 44) == Inet)
            gateway = new IPAddress(new ReadOnlySpan<byte>(route + 48, 4)).ToString();

        return ((int)index, gateway);
    }
}
