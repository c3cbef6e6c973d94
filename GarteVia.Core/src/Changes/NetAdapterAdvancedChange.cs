/*
 * Defines a change to one advanced property of a network adapter and the handler that captures,
 * checks, applies and restores it. Capture writes a JSON snapshot with presence, support, raw and
 * display value, default and the driver's accepted values, and CanRestoreFaithfully,
 * MatchesOriginal, Restore and DescribeOriginal read those same keys back. IsApplied and
 * MatchesOriginal re-read the live registry value and compare it ordinally. Serialize and
 * DeserializeSpec round-trip the four spec fields, with the adapter GUID in braces format.
 */
using System.Text.Json.Nodes;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Changes;

/// <summary>Net adapter setting (Speed &amp; Duplex, power saving…); target = adapter + setting keyword.</summary>
public sealed record NetAdapterAdvancedChange(Guid Adapter, string Keyword, string Desired, string Alias) : ChangeSpec, IAdapterChange
{
    public const string KindName = "netadapter.advancedProperty";
    public override string Kind => KindName;
    /// <summary>
    /// Asterisks in the keyword become %2A before the whole key is uppercased, so "*SpeedDuplex"
    /// gives "NETADAPTER.ADVANCEDPROPERTY:{GUID}/%2ASPEEDDUPLEX".
    /// </summary>
    public override string TargetKey => $"{KindName}:{Adapter:B}/{Keyword.Replace("*", "%2A", StringComparison.Ordinal)}"
        .ToUpperInvariant();
}

/// <summary>
/// Net adapter setting: reads the current registry value, its display name, its default,
/// and the values the driver accepts — restoring requires the current value be readable
/// and the desired value be accepted by the driver.
/// </summary>
public sealed class NetAdapterAdvancedHandler : ChangeHandler<NetAdapterAdvancedChange>
{
    public override string Kind => NetAdapterAdvancedChange.KindName;

    protected override JsonNode Capture(NetAdapterAdvancedChange spec, IMachineReader machine)
    {
        // The property is read only when the adapter is present. A null property makes "supported"
        // false and leaves value, display, default and valid null.
        bool present = machine.Network.IsPresent(spec.Adapter);
        AdvancedProperty? property = present ? machine.Network.ReadAdvanced(spec.Adapter, spec.Keyword) : null;
        return new JsonObject
        {
            ["present"] = present,
            ["supported"] = property != null,
            ["value"] = property?.RegistryValue,
            ["display"] = property?.DisplayValue,
            ["default"] = property?.DefaultRegistryValue,
            ["valid"] = property == null ? null : new JsonArray(property.ValidRegistryValues.Select(v => (JsonNode)v).ToArray()),
        };
    }

    protected override bool CanRestoreFaithfully(NetAdapterAdvancedChange spec, JsonNode original, out string? reason)
    {
        // A missing "valid" list becomes an empty list, and an empty list places no limit on the
        // desired value below.
        List<string> valid = original["valid"]?.AsArray().Select(v => v!.GetValue<string>()).ToList() ?? [];
        // The checks run in order and the first failure sets the reason. For example, with valid
        // ["0","1"] and desired "2", a present adapter with a readable value still fails on the
        // last check.
        reason = !original["present"]!.GetValue<bool>() ? Loc.T("The network adapter isn't present.")
            : !original["supported"]!.GetValue<bool>() ? Loc.T("This adapter's driver doesn't have this setting.")
            : original["value"] == null ? Loc.T("The current value couldn't be read.")
            : valid.Count > 0 && !valid.Contains(spec.Desired, StringComparer.Ordinal) ? Loc.T("This adapter's driver doesn't allow this value.")
            : null;
        return reason == null;
    }

    protected override bool IsApplied(NetAdapterAdvancedChange spec, IMachineReader machine) =>
        string.Equals(machine.Network.ReadAdvanced(spec.Adapter, spec.Keyword)?.RegistryValue, spec.Desired, StringComparison.Ordinal);

    protected override bool MatchesOriginal(NetAdapterAdvancedChange spec, JsonNode original, IMachineReader machine) =>
        string.Equals(machine.Network.ReadAdvanced(spec.Adapter, spec.Keyword)?.RegistryValue, original["value"]?.GetValue<string>(),
            StringComparison.Ordinal);

    protected override void Apply(NetAdapterAdvancedChange spec, IMachineWriter writer) =>
        writer.Network.WriteAdvanced(spec.Adapter, spec.Keyword, spec.Desired);

    protected override void Restore(NetAdapterAdvancedChange spec, JsonNode original, IMachineWriter writer) =>
        writer.Network.WriteAdvanced(spec.Adapter, spec.Keyword, original["value"]!.GetValue<string>());

    protected override JsonNode Serialize(NetAdapterAdvancedChange spec) => new JsonObject
    {
        ["adapter"] = spec.Adapter.ToString("B"),
        ["keyword"] = spec.Keyword,
        ["desired"] = spec.Desired,
        ["alias"] = spec.Alias,
    };

    public override ChangeSpec DeserializeSpec(JsonNode json)
    {
        ArgumentNullException.ThrowIfNull(json);
        return new NetAdapterAdvancedChange(Guid.Parse(json["adapter"]!.GetValue<string>()),
            json["keyword"]!.GetValue<string>(), json["desired"]!.GetValue<string>(), json["alias"]!.GetValue<string>());
    }

    protected override string DescribeTarget(NetAdapterAdvancedChange spec) => Loc.T($"Network adapter setting \"{spec.Alias}\" ({spec.Keyword})");
    /// <summary>
    /// Only a raw "0" gets a friendly label. Any other desired value is shown unchanged.
    /// </summary>
    protected override string DescribeDesired(NetAdapterAdvancedChange spec) => spec.Desired == "0" ? Loc.T("Disabled (0)") : spec.Desired;
    public override string DescribeOriginal(JsonNode original)
    {
        ArgumentNullException.ThrowIfNull(original);
        // With a display name the text is "display (raw)", for example "1.0 Gbps Full Duplex (6)".
        // Without one it is the raw value, or "(not present)" when that is missing too.
        return original["display"]?.GetValue<string>() is { } display
            ? $"{display} ({original["value"]})"
            : original["value"]?.GetValue<string>() ?? Loc.T("(not present)");
    }
}
