using System.Net;
using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Machine;

/// <summary>The full DNS config of one adapter: static vs DHCP, the servers.</summary>
public sealed record DnsState(bool Static, IReadOnlyList<string> Servers, bool DhcpEnabled);

/// <summary>Parsing and comparing DNS server address lists.</summary>
public static class DnsAddresses
{
    /// <summary>Splits a comma- or space-separated list; empty when blank.</summary>
    public static IReadOnlyList<string> ParseList(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Array.Empty<string>();
        }
        return value.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>The canonical text of an address of the given family; null if it is not one.</summary>
    public static string? Normalize(string address, DnsFamily family)
    {
        if (!IPAddress.TryParse(address, out var ip))
        {
            return null;
        }
        // This rejects an address of the other family, such as an IPv4 text checked as IPv6.
        if (ip.GetAddressBytes().Length != (family == DnsFamily.IPv4 ? 4 : 16))
        {
            return null;
        }
        // TryParse accepts short IPv4 forms like "10.1". Requiring three dots keeps only full
        // dotted quads.
        if (family != DnsFamily.IPv6 && address.Count(c => c == '.') != 3)
        {
            return null;
        }
        return ip.ToString();
    }

    /// <summary>True if both lists hold the same valid addresses in the same order.</summary>
    public static bool SameList(IReadOnlyList<string> a, IReadOnlyList<string> b, DnsFamily family)
    {
        // Count is compared first because Zip stops at the shorter list.
        return a.Count == b.Count && a.Zip(b).All(pair =>
        {
            var normalized = Normalize(pair.First, family);
            // An invalid entry makes the lists unequal even when both sides hold the same text.
            return normalized != null && normalized == Normalize(pair.Second, family);
        });
    }
}
