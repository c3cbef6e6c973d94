using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>A DNS provider the tweak can set, or switch back to the network's automatic (DHCP) servers.</summary>
public sealed record DnsProvider(string Value, string Label, IReadOnlyList<string> IPv4, IReadOnlyList<string> IPv6);

/// <summary>
/// DNS servers for the active network adapter. One tweak with a provider choice (and "Automatic" to go back to the network's own servers);
/// nothing is changed while a DNS policy is set on the PC.
/// </summary>
public sealed class DnsTweak : DeclarativeTweak
{
    /// <summary>
    /// Rules in this key come from a name-resolution policy; any subkey counts as one being set.
    /// </summary>
    public static readonly RegistryPath NrptPolicy = RegistryPath.Parse(@"HKLM\SOFTWARE\Policies\Microsoft\Windows NT\DNSClient\DnsPolicyConfig", RegistryViewKind.Native64);
    public static readonly RegistryPath DnsServerPolicy = RegistryPath.Parse(@"HKLM\SOFTWARE\Policies\Microsoft\Windows NT\DNSClient", RegistryViewKind.Native64);

    /// <summary>
    /// "automatic" has empty lists; Describe takes an empty IPv4 list to mean going back to DHCP,
    /// so a provider must never have one.
    /// </summary>
    public static IReadOnlyList<DnsProvider> Providers { get; } =
    [
        new DnsProvider("cloudflare", "Cloudflare", ["1.1.1.1", "1.0.0.1"], ["2606:4700:4700::1111", "2606:4700:4700::1001"]),
        new DnsProvider("google", "Google", ["8.8.8.8", "8.8.4.4"], ["2001:4860:4860::8888", "2001:4860:4860::8844"]),
        new DnsProvider("quad9", "Quad9", ["9.9.9.9", "149.112.112.112"], ["2620:fe::fe", "2620:fe::9"]),
        new DnsProvider("automatic", "Automatic (from your router or internet provider)", Array.Empty<string>(), Array.Empty<string>()),
    ];

    private static readonly TweakChoice ProviderChoice = new("DNS provider",
        Providers.Select(p => new TweakChoiceValue(p.Value, p.Label)).ToList());

    public override TweakChoice? Choice => ProviderChoice;

    /// <summary>The IPv4 and IPv6 DNS servers of any adapter.</summary>
    public override IReadOnlyList<TargetPattern> DeclaredTargets =>
    [
        new TargetPattern("dns.servers:*/IPV4".ToUpperInvariant()),
        new TargetPattern("dns.servers:*/IPV6".ToUpperInvariant()),
    ];

    /// <summary>Not applicable on a managed PC, without an active adapter, or when the network reports a blocker.</summary>
    public static Applicability Applies(SystemInfo system)
    {
        ArgumentNullException.ThrowIfNull(system);
        if (system.Security.IsManaged)
            return Applicability.No(Localization.Loc.T("This PC is managed by work or school, which usually sets DNS on purpose."));
        if (system.Network?.Active is null)
            return Applicability.No(system.Network?.AdapterBlocker ?? Localization.Loc.T("No internet connection was found."));
        return system.Network.Blocker is { } blocker ? Applicability.No(blocker) : Applicability.Yes;
    }

    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context)
    {
        // Applies runs first and guarantees Network and Active are non-null here.
        var guid = context.System.Network!.Active!.InterfaceGuid;
        var machine = context.Machine;
        // Either an NRPT rule or a policy NameServer value blocks all changes, whatever option is
        // picked.
        var policy = machine.Registry.KeyExists(NrptPolicy) && machine.Registry.GetSubKeyNames(NrptPolicy).Count > 0
                     || machine.Registry.Read(DnsServerPolicy, "NameServer").IsPresent;
        if (policy) return Array.Empty<ChangeSpec>();

        bool v6 = context.System.Network.HasIPv6Route;
        DnsProvider? provider;
        if (context.Option is null)
        {
            var now = machine.Dns.Read(guid, DnsFamily.IPv4);
            provider = now is { Static: true } ? Providers.FirstOrDefault(p => p.IPv4.Count > 0 && DnsAddresses.SameList(now.Servers, p.IPv4, DnsFamily.IPv4)) : null;
            if (provider is null) return Array.Empty<ChangeSpec>(); // automatic or unrecognized: leave it
        }
        else
        {
            // First throws when the option matches no provider, so options must come from
            // ProviderChoice.
            provider = Providers.First(p => p.Value == context.Option);
        }

        bool automatic = provider.IPv4.Count == 0;
        // A null server list is the request to return to automatic servers.
        var changes = new List<ChangeSpec> { new DnsServersChange(guid, DnsFamily.IPv4, automatic ? null : provider.IPv4) };
        // IPv6 is changed only when the connection routes IPv6 and the adapter's IPv6 DNS can be
        // read.
        if (v6 && machine.Dns.Read(guid, DnsFamily.IPv6) is not null)
            changes.Add(new DnsServersChange(guid, DnsFamily.IPv6, automatic ? null : provider.IPv6));
        return changes;
    }
}
