namespace GarteVia.Core.Machine;

/// <summary>A firewall rule as the OS reports it.</summary>
public sealed record FirewallRuleFacts(string Name, string DisplayName, string Profile, bool Enabled)
{
    // A rule whose Profile is Any or Private applies on a Private network; a rule scoped to Domain only does NOT.
    public bool AppliesToPrivate => Profile.Contains("Private", StringComparison.OrdinalIgnoreCase) || Profile.Contains("Any", StringComparison.OrdinalIgnoreCase);
}
