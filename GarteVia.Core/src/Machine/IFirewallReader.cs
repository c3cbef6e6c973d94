namespace GarteVia.Core.Machine;

/// <summary>Reads Windows Firewall rules.</summary>
public interface IFirewallReader
{
    IReadOnlyList<FirewallRuleFacts> NetworkDiscoveryRules();

    /// <summary>Whether the rule is enabled; null when there is no such rule.</summary>
    bool? ReadEnabled(string ruleName);
}
