/*
 * Describes a firewall rule change by rule name, display name and desired enabled state, keyed by
 * the uppercased kind and rule name so key matching ignores case.
 */
using System.Text.Json.Nodes;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Changes;

/// <summary>
/// A firewall rule's enabled state; target = rule name.
/// </summary>
public sealed record FirewallRuleChange(string Name, string DisplayName, bool Enabled) : ChangeSpec
{
    public const string KindName = "firewall.rule";
    public const string NetworkDiscoveryPrefix = "NETDIS-";
    public override string Kind => KindName;
    public override string TargetKey => (KindName + ":" + Name).ToUpperInvariant();
}
