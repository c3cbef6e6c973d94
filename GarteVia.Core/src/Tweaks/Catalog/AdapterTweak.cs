using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// Network adapter advanced properties and power-saving features set on the primary adapter of one kind (Wi-Fi or wired),
/// plus power-plan settings applied on mains power. Adapter properties are read from the machine when the changes are described.
/// </summary>
public sealed class AdapterTweak : DeclarativeTweak
{
    /// <summary>
    /// Any kind other than WiFi selects the primary wired adapter.
    /// </summary>
    public required AdapterKind For { get; init; }

    /// <summary>Advanced properties by internal keyword (e.g. "*WakeOnMagicPacket"): the value is set when the adapter has that keyword and accepts the value.</summary>
    public IReadOnlyList<(string Keyword, string Value, string Note)> Advanced { get; init; } = Array.Empty<(string Keyword, string Value, string Note)>();

    /// <summary>Advanced properties set by the driver's value NAME (e.g. "Disabled"): the matching registry value is set when the adapter offers that named value.</summary>
    public IReadOnlyList<(string Keyword, string DisplayValue, string Note)> AdvancedNamed { get; init; } = Array.Empty<(string Keyword, string DisplayValue, string Note)>();

    /// <summary>
    /// Keywords from both lists share one target namespace, since both name an advanced property.
    /// </summary>
    public IEnumerable<string> AdvancedKeywords => Advanced.Select(a => a.Keyword).Concat(AdvancedNamed.Select(a => a.Keyword));

    /// <summary>Power-saving features ("*EEE", "WolShutdownLinkSpeed", "ReduceSpeedOnPowerDown", ...); switched off only when the driver reports them as "Enabled" or "Disabled".</summary>
    public IReadOnlyList<string> PowerFeatures { get; init; } = Array.Empty<string>();

    /// <summary>Active-plan settings applied for plugged-in (AC) power, by subgroup and setting GUID.</summary>
    public IReadOnlyList<PowerSettingSpec> PlanSettingsPluggedIn { get; init; } = Array.Empty<PowerSettingSpec>();

    public override IReadOnlyList<TargetPattern> DeclaredTargets
    {
        get
        {
            var list = new List<TargetPattern>();
            // A '*' in a keyword is escaped as %2A so it isn't taken as a wildcard.
            list.AddRange(AdvancedKeywords.Select(k => new TargetPattern($"netadapter.advancedProperty:*/{k.Replace("*", "%2A", StringComparison.Ordinal)}".ToUpperInvariant())));
            // Power-feature names are not escaped, unlike advanced keywords, so a '*' in one such
            // as "*EEE" stays a wildcard in the pattern.
            list.AddRange(PowerFeatures.Select(f => new TargetPattern($"netadapter.powerManagement:*/{f}".ToUpperInvariant())));
            list.AddRange(PlanSettingsPluggedIn.Select(s => new TargetPattern($"power.setting:*/{s.Subgroup}/{s.Setting}".ToUpperInvariant())));
            return list;
        }
    }

    /// <summary>Which net adapter this tweak targets: the primary adapter of its kind.</summary>
    public AdapterInfo? Target(SystemInfo system) => For switch
    {
        AdapterKind.WiFi => system.Network?.PrimaryWifi,
        _ => system.Network?.PrimaryEthernet,
    };

    /// <summary>Not applicable without a usable network adapter or without an adapter of this tweak's kind.</summary>
    public Applicability AdapterApplicability(SystemInfo system)
    {
        // A null result is treated as no objection, so only an explicit "not applicable" from the
        // active-adapter check stops here.
        var active = NetworkInterfaceTweak.NeedsActiveAdapter(system);
        if (active is not null && !active.IsApplicable) return active;
        return Target(system) is null
            ? Applicability.No(For == AdapterKind.WiFi
                ? Localization.Loc.T("This tweak is for Wi-Fi; your internet goes through a wired connection.")
                : Localization.Loc.T("This tweak is for a wired (Ethernet) connection; your internet goes through Wi-Fi."))
            : Applicability.Yes;
    }

    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context)
    {
        var adapter = Target(context.System);
        // The adapter is checked on the machine too, since the system snapshot may list one that
        // has since been removed; with none, nothing is changed.
        if (adapter is null || !context.Machine.Network.IsPresent(adapter.InterfaceGuid)) return System.Array.Empty<ChangeSpec>();
        var guid = adapter.InterfaceGuid;

        var changes = new List<ChangeSpec>();
        foreach (var (keyword, value, note) in Advanced)
        {
            // A null property means the driver doesn't have this keyword, and it is skipped.
            var property = context.Machine.Network.ReadAdvanced(guid, keyword);
            // An empty list means the driver doesn't list its valid values, so the value is set as it is.
            if (property is not null && (property.ValidRegistryValues.Count == 0 || property.ValidRegistryValues.Contains(value, System.StringComparer.Ordinal)))
                changes.Add(new NetAdapterAdvancedChange(guid, keyword, value, note));
        }
        foreach (var (keyword, displayValue, note) in AdvancedNamed)
        {
            var property = context.Machine.Network.ReadAdvanced(guid, keyword);
            // The driver's display name is turned into its registry value; null when no value has
            // that name.
            var registryValue = property?.RegistryValueNamed(displayValue);
            if (registryValue is not null) changes.Add(new NetAdapterAdvancedChange(guid, keyword, registryValue, note));
        }
        // Power-saving features are left alone on Modern Standby PCs.
        if (!context.System.Power.IsModernStandby)
            foreach (var feature in PowerFeatures)
            {
                var state = context.Machine.Network.ReadPowerFeature(guid, feature);
                // Any other state, including an unread one, means the driver doesn't expose the
                // feature as a toggle, so it is left alone.
                if (state is "Enabled" or "Disabled")
                    changes.Add(new NetAdapterPowerChange(guid, feature, "Disabled"));
            }
        // Plan settings are added even when no adapter change applies, as long as some are
        // declared; the active scheme is read only then.
        if (changes.Count > 0 || PlanSettingsPluggedIn.Count > 0)
        {
            var scheme = context.Machine.Power.GetActiveScheme();
            // The null is passed for the DC value, so only plugged-in power is changed.
            changes.AddRange(PlanSettingsPluggedIn.Select(s => (ChangeSpec)new PowerSettingChange(scheme, s.Subgroup, s.Setting, s.Value, null, s.Alias)));
        }
        return changes;
    }
}
