/*
 * Defines a change to one power-management feature of a network adapter and its handler. Capture
 * records whether the adapter is present and the feature's current value. CanRestoreFaithfully
 * accepts only the values "Enabled" and "Disabled". Apply writes the desired value and Restore
 * writes back the captured one. IsApplied and MatchesOriginal compare the live reading ordinally.
 */
using System.Text.Json.Nodes;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Changes;

/// <summary>An adapter's "Allow the computer to turn off this device to save power" checkbox; target = adapter + feature.</summary>
public sealed record NetAdapterPowerChange(Guid Adapter, string Feature, string Desired) : ChangeSpec, IAdapterChange
{
    public const string KindName = "netadapter.powerManagement";
    public override string Kind => KindName;
    public override string TargetKey => $"{KindName}:{Adapter:B}/{Feature}".ToUpperInvariant();
}

public sealed class NetAdapterPowerHandler : ChangeHandler<NetAdapterPowerChange>
{
    public override string Kind => NetAdapterPowerChange.KindName;

    /// <summary>
    /// Presence is queried twice, and the feature is read only when the adapter is present, so an
    /// absent adapter stores a null value.
    /// </summary>
    protected override JsonNode Capture(NetAdapterPowerChange spec, IMachineReader machine) => new JsonObject
    {
        ["present"] = machine.Network.IsPresent(spec.Adapter),
        ["value"] = machine.Network.IsPresent(spec.Adapter) ? machine.Network.ReadPowerFeature(spec.Adapter, spec.Feature) : null,
    };

    protected override bool CanRestoreFaithfully(NetAdapterPowerChange spec, JsonNode original, out string? reason)
    {
        // Any captured value other than exactly "Enabled" or "Disabled", null included, is treated
        // as unsupported, even when the adapter is present.
        reason = !original["present"]!.GetValue<bool>() ? Loc.T("The network adapter isn't present.")
            : original["value"]?.GetValue<string>() is not ("Enabled" or "Disabled") ? Loc.T("This adapter doesn't support this power setting.")
            : null;
        return reason == null;
    }

    protected override bool IsApplied(NetAdapterPowerChange spec, IMachineReader machine) =>
        string.Equals(machine.Network.ReadPowerFeature(spec.Adapter, spec.Feature), spec.Desired, StringComparison.Ordinal);

    /// <summary>
    /// An unreadable current value and a null captured value compare equal here.
    /// </summary>
    protected override bool MatchesOriginal(NetAdapterPowerChange spec, JsonNode original, IMachineReader machine) =>
        string.Equals(machine.Network.ReadPowerFeature(spec.Adapter, spec.Feature), original["value"]?.GetValue<string>(), StringComparison.Ordinal);

    protected override void Apply(NetAdapterPowerChange spec, IMachineWriter writer) => writer.Network.WritePowerFeature(spec.Adapter, spec.Feature, spec.Desired);
    /// <summary>
    /// This relies on the captured value being non-null, which CanRestoreFaithfully guarantees when
    /// it passes.
    /// </summary>
    protected override void Restore(NetAdapterPowerChange spec, JsonNode original, IMachineWriter writer) => writer.Network.WritePowerFeature(spec.Adapter, spec.Feature, original["value"]!.GetValue<string>());

    protected override JsonNode Serialize(NetAdapterPowerChange spec) => new JsonObject
    {
        ["adapter"] = spec.Adapter.ToString("B"),
        ["feature"] = spec.Feature,
        ["desired"] = spec.Desired,
    };

    public override ChangeSpec DeserializeSpec(JsonNode json)
    {
        ArgumentNullException.ThrowIfNull(json);
        return new NetAdapterPowerChange(Guid.Parse(json["adapter"]!.GetValue<string>()), json["feature"]!.GetValue<string>(), json["desired"]!.GetValue<string>());
    }

    protected override string DescribeTarget(NetAdapterPowerChange spec) => Loc.T($"Network adapter power management: {spec.Feature}");

    protected override string DescribeDesired(NetAdapterPowerChange spec) => Shown(spec.Desired);

    public override string DescribeOriginal(JsonNode original)
    {
        ArgumentNullException.ThrowIfNull(original);
        // A null captured value reads as "(unsupported)". Any other value goes through Shown.
        return original["value"]?.GetValue<string>() is not { } value ? Loc.T("(unsupported)") : Shown(value);
    }

    /// <summary>
    /// Only the two known states are localized. Any other string is returned raw, so unexpected
    /// driver values stay visible.
    /// </summary>
    private static string Shown(string value) => value switch
    {
        "Enabled" => Loc.T("Enabled"),
        "Disabled" => Loc.T("Disabled"),
        _ => value,
    };
}
