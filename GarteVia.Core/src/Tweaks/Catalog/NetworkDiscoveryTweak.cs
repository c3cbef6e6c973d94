using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// Turns off Network Discovery on private networks: the <c>NETDIS-*</c> firewall rules
/// that cover the private profile are disabled, and automatic setup of network devices
/// (<c>AutoSetup</c>) is switched off.
/// </summary>
public sealed class NetworkDiscoveryTweak : DeclarativeTweak
{
    /// <summary>The key <c>AutoSetup</c> lives under.</summary>
    public static readonly RegistryPath AutoSetupKey = RegistryPath.Parse(
        @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\NcdAutoSetup\Private", RegistryViewKind.Native64);

    /// <inheritdoc />
    public override IReadOnlyList<TargetPattern> DeclaredTargets =>
    [
        new TargetPattern("firewall.rule:NETDIS-*".ToUpperInvariant()),
        TargetPattern.For(new RegistryValueChange(AutoSetupKey, "AutoSetup", null)),
    ];

    /// <inheritdoc />
    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context)
    {
        // One rule change per NETDIS-* rule that covers the private profile, then
        // AutoSetup last. The rules are disabled, not deleted, so switching the tweak
        // off is a straightforward restore.
        var rules = context.Machine.Firewall.NetworkDiscoveryRules()
            .Where(r => r.AppliesToPrivate && r.Name.StartsWith("NETDIS-", StringComparison.OrdinalIgnoreCase))
            .Select(r => (ChangeSpec)new FirewallRuleChange(r.Name, r.DisplayName.Length > 0 ? r.DisplayName : r.Name, Enabled: false))
            .ToList();

        // With no matching rule, AutoSetup isn't written either. The tweak then changes nothing at
        // all rather than changing AutoSetup alone.
        if (rules.Count == 0)
        {
            // No Network Discovery rule covers the private profile: nothing to change.
            return [];
        }

        // AutoSetup is set to 0 after every rule change, keeping the order used when the changes
        // are applied and reversed.
        return [.. rules, new RegistryValueChange(AutoSetupKey, "AutoSetup", new RegistryValue.DWord(0))];
    }
}
