namespace GarteVia.Core.Machine;

/// <summary>The IP version a DNS server list belongs to.</summary>
public enum DnsFamily
{
    IPv4,
    IPv6,
}
