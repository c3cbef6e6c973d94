/*
 * Reads, applies and restores the DNS server setting for one adapter and one address family, where
 * a null server list in the spec means automatic DNS. Capture stores a JSON snapshot with present,
 * static, servers and dhcp. CanRestoreFaithfully, MatchesOriginal, Restore and DescribeOriginal
 * read that snapshot back through IsStatic and Servers. Apply and Restore each pick between
 * SetStatic and ResetToAutomatic. Serialize and DeserializeSpec round-trip the spec through JSON.
 */
using System.Text.Json.Nodes;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Changes;

/// <summary>
/// DNS servers on one adapter and one address family.
/// </summary>
public sealed class DnsServersHandler : ChangeHandler<DnsServersChange>
{
    public override string Kind => DnsServersChange.KindName;

    protected override JsonNode Capture(DnsServersChange spec, IMachineReader machine)
    {
        // A null read is recorded as present=false, and static, servers and dhcp are then stored
        // as JSON nulls.
        var state = machine.Dns.Read(spec.Adapter, spec.Family);
        return new JsonObject
        {
            ["present"] = state is not null,
            ["static"] = state?.Static,
            ["servers"] = state is null ? null : new JsonArray(state.Servers.Select(s => (JsonNode)s).ToArray()),
            ["dhcp"] = state?.DhcpEnabled,
        };
    }

    protected override bool CanRestoreFaithfully(DnsServersChange spec, JsonNode original, out string? reason)
    {
        var servers = Servers(original);

        // The checks run in order and the first that fails supplies the reason. The snapshot must
        // contain present, because of the null-forgiving access. An empty server list is refused,
        // but a null list (automatic) is not.
        if (!original["present"]!.GetValue<bool>())
            reason = Loc.T("The network adapter isn't present.");
        else if (spec.Servers is { Count: 0 })
            reason = Loc.T("No DNS servers were given.");
        else if (spec.Servers is not null && spec.Servers.Any(s => DnsAddresses.Normalize(s, spec.Family) is null))
            reason = Loc.T($"Not a valid {spec.Family} address.");
        else if (spec.Automatic && original["dhcp"]?.GetValue<bool>() != true)
            reason = Loc.T("Your adapter uses a fixed IP address, so Automatic DNS wouldn't work. Set DNS yourself in Windows Settings.");
        else if (IsStatic(original) && (servers.Count == 0 || servers.Any(s => DnsAddresses.Normalize(s, spec.Family) is null)))
            reason = Loc.T("The current DNS servers couldn't be read.");
        else
            reason = null;

        return reason is null;
    }

    protected override bool IsApplied(DnsServersChange spec, IMachineReader machine)
    {
        var state = machine.Dns.Read(spec.Adapter, spec.Family);
        if (state is null) return false;

        // A non-null list is applied only if DNS is static and SameList matches it for the family.
        // A null list is applied whenever DNS is not static.
        if (spec.Servers is not null)
            return state.Static && DnsAddresses.SameList(state.Servers, spec.Servers, spec.Family);
        return !state.Static;
    }

    protected override bool MatchesOriginal(DnsServersChange spec, JsonNode original, IMachineReader machine)
    {
        var state = machine.Dns.Read(spec.Adapter, spec.Family);
        if (state is null) return false;

        // The same test as IsApplied, but against the captured snapshot instead of the spec.
        if (!IsStatic(original))
            return !state.Static;
        return state.Static && DnsAddresses.SameList(state.Servers, Servers(original), spec.Family);
    }

    protected override void Apply(DnsServersChange spec, IMachineWriter writer)
    {
        if (spec.Servers is null)
            writer.Dns.ResetToAutomatic(spec.Adapter, spec.Family);
        else
            writer.Dns.SetStatic(spec.Adapter, spec.Family, spec.Servers);
    }

    protected override void Restore(DnsServersChange spec, JsonNode original, IMachineWriter writer)
    {
        if (IsStatic(original))
            writer.Dns.SetStatic(spec.Adapter, spec.Family, Servers(original));
        else
            writer.Dns.ResetToAutomatic(spec.Adapter, spec.Family);
    }

    protected override JsonNode Serialize(DnsServersChange spec) => new JsonObject
    {
        ["adapter"] = spec.Adapter.ToString("B"),
        ["family"] = spec.Family.ToString(),
        ["servers"] = spec.Servers is null ? null : new JsonArray(spec.Servers.Select(s => (JsonNode)s).ToArray()),
    };

    public override ChangeSpec DeserializeSpec(JsonNode json)
    {
        ArgumentNullException.ThrowIfNull(json);
        // A missing or JSON-null "servers" gives a null list, meaning automatic. An empty array
        // gives an empty list, which CanRestoreFaithfully then rejects.
        IReadOnlyList<string>? servers = json["servers"] is JsonArray array
            ? [.. array.Select(s => s!.GetValue<string>())] : null;
        return new DnsServersChange(
            Guid.Parse(json["adapter"]!.GetValue<string>()),
            Enum.Parse<DnsFamily>(json["family"]!.GetValue<string>()),
            servers);
    }

    protected override string DescribeTarget(DnsServersChange spec) => Loc.T($"DNS servers ({spec.Family})");
    protected override string DescribeDesired(DnsServersChange spec)
        => spec.Servers is null ? Loc.T("Automatic") : string.Join(", ", spec.Servers);

    public override string DescribeOriginal(JsonNode original)
    {
        ArgumentNullException.ThrowIfNull(original);
        // A missing or false present flag both read as adapter not present.
        if (original["present"]?.GetValue<bool>() != true) return Loc.T("(adapter not present)");
        return IsStatic(original) ? string.Join(", ", Servers(original)) : Loc.T("Automatic");
    }

    /// <summary>
    /// A missing or null static flag counts as automatic.
    /// </summary>
    private static bool IsStatic(JsonNode original) => original["static"]?.GetValue<bool>() ?? false;
    private static List<string> Servers(JsonNode original)
        => (original["servers"]?.AsArray() ?? []).Select(s => s!.GetValue<string>()).ToList();
}
