namespace GarteVia.Core.Actions;

/// <summary>The Windows commands the network repair runs.</summary>
public interface INetworkRepairTools
{
    void FlushDnsCache();

    /// <summary>Resets the Winsock catalog; false when it failed.</summary>
    bool ResetWinsock();

    /// <summary>Releases and renews the adapter's DHCP address.</summary>
    DhcpOutcome ReleaseAndRenew(Guid adapter);
}
