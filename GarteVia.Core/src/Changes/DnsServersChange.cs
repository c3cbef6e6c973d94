using GarteVia.Core.Machine;

namespace GarteVia.Core.Changes;

/// <summary>
/// DNS only, for one adapter and one family. There's no proxies section in this app,
/// just the address the adapter asks for names.
/// </summary>
public sealed record DnsServersChange(
    Guid Adapter,
    DnsFamily Family,
    // Null means the adapter follows DHCP for this family. An empty list is
    // different: DNS off, resolution nowhere, which is a choice worth making.
    IReadOnlyList<string>? Servers
) : ChangeSpec
{
    public const string KindName = "dns.servers";

    public override string Kind => KindName;

    // One switch per address family, so IPv4 and IPv6 are independent decisions
    // on the same adapter's key.
    public override string TargetKey => $"{KindName}:{Adapter:B}/{Family}".ToUpperInvariant();

    /// <summary>
    /// True only for null; an empty list is a manual setting with no servers.
    /// </summary>
    public bool Automatic => Servers is null;

    /// <summary>
    /// Records compare lists by reference, so this compares server lists by content and order; null
    /// and empty stay distinct.
    /// </summary>
    public bool Equals(DnsServersChange? other) =>
        other is not null
        && Adapter == other.Adapter
        && Family == other.Family
        && (Servers is null
            ? other.Servers is null
            : other.Servers is not null && Servers.SequenceEqual(other.Servers, StringComparer.Ordinal));

    public override int GetHashCode() => HashCode.Combine(Adapter, Family, Servers?.Count);
}
