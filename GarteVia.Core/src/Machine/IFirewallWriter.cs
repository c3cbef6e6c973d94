namespace GarteVia.Core.Machine;

/// <summary>Changes Windows Firewall rules.</summary>
public interface IFirewallWriter
{
    void SetEnabled(string ruleName, bool enabled);
}
