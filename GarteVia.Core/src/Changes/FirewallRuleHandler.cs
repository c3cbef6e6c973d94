/*
 * Records a firewall rule's enabled state before a change, sets the rule to the requested state,
 * and can set it back to the recorded state. Capture stores the reading under "enabled", and the
 * restore checks, the drift check and DescribeOriginal read it back from that key. Serialize and
 * DeserializeSpec round-trip the spec through the keys name, displayName and enabled.
 */
using System.Text.Json.Nodes;

using GarteVia.Core.Localization;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Changes;

public sealed class FirewallRuleHandler : ChangeHandler<FirewallRuleChange>
{
    public override string Kind => FirewallRuleChange.KindName;

    protected override JsonNode Capture(FirewallRuleChange spec, IMachineReader machine) => new JsonObject
    {
        ["enabled"] = machine.Firewall.ReadEnabled(spec.Name)
    };

    protected override bool CanRestoreFaithfully(FirewallRuleChange spec, JsonNode original,
        out string? reason)
    {
        // Two checks run in order. First, the name must start with the Network Discovery prefix,
        // compared ignoring case. Second, the captured "enabled" must not be null, which is how a
        // rule that Capture couldn't read shows up. The first check that fails supplies the
        // reason.
        reason = !spec.Name.StartsWith(FirewallRuleChange.NetworkDiscoveryPrefix, StringComparison.OrdinalIgnoreCase)
            ? Loc.T("Only Network Discovery rules can be changed.")
            : original["enabled"] is null
                ? Loc.T($"The firewall rule \"{spec.DisplayName}\" wasn't found.")
                : null;
        return reason is null;
    }

    protected override bool IsApplied(FirewallRuleChange spec, IMachineReader machine)
        => machine.Firewall.ReadEnabled(spec.Name) == spec.Enabled;

    /// <summary>
    /// Compares the live state to the captured one. The ?. keeps a null capture from throwing here.
    /// </summary>
    protected override bool MatchesOriginal(FirewallRuleChange spec, JsonNode original, IMachineReader machine)
        => machine.Firewall.ReadEnabled(spec.Name) == original["enabled"]?.GetValue<bool>();

    protected override void Apply(FirewallRuleChange spec, IMachineWriter writer)
        => writer.Firewall.SetEnabled(spec.Name, spec.Enabled);

    /// <summary>
    /// Relies on CanRestoreFaithfully having rejected a null capture, since the ! would otherwise
    /// let that null reach GetValue.
    /// </summary>
    protected override void Restore(FirewallRuleChange spec, JsonNode original, IMachineWriter writer)
        => writer.Firewall.SetEnabled(spec.Name, original["enabled"]!.GetValue<bool>());

    protected override JsonNode Serialize(FirewallRuleChange spec) => new JsonObject
    {
        ["name"] = spec.Name,
        ["displayName"] = spec.DisplayName,
        ["enabled"] = spec.Enabled
    };

    public override ChangeSpec DeserializeSpec(JsonNode json)
    {
        ArgumentNullException.ThrowIfNull(json);
        return new FirewallRuleChange(
            json["name"]!.GetValue<string>(),
            json["displayName"]!.GetValue<string>(),
            json["enabled"]!.GetValue<bool>());
    }

    protected override string DescribeTarget(FirewallRuleChange spec) => Loc.T($"Firewall rule \"{spec.DisplayName}\"");

    protected override string DescribeDesired(FirewallRuleChange spec) =>
        spec.Enabled ? Loc.T("Enabled") : Loc.T("Disabled");

    public override string DescribeOriginal(JsonNode original)
    {
        ArgumentNullException.ThrowIfNull(original);
        return original["enabled"]?.GetValue<bool>() switch
        {
            true => Loc.T("Enabled"),
            false => Loc.T("Disabled"),
            null => Loc.T("(not found)")
        };
    }
}
