/*
 * Turns one device on or off by its instance id. The handler captures the current state as
 * nullable JSON so it can be restored later. It compares live reads against either the spec or
 * that capture. It applies or restores through the machine writer and throws when the writer
 * reports failure. It also round-trips the spec through JSON.
 */
using System.Text.Json.Nodes;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Changes;

public sealed record DeviceEnabledChange(string InstanceId, string FriendlyName, bool Enabled)
    : ChangeSpec
{
    public const string KindName = "device.enabled";

    public override string Kind => KindName;

    /// <summary>
    /// Two sections that want the same device's state are one conflict,
    /// not two answers that leave it wherever they ran last.
    /// </summary>
    public override string TargetKey => $"{KindName}:{InstanceId}".ToUpperInvariant();
}

/// <summary>
/// Turns a device off the way Device Manager does: the wanted state is
/// Enabled=false, nothing else moves. No driver uninstall, no reboot promise.
/// </summary>
public sealed class DeviceEnabledHandler : ChangeHandler<DeviceEnabledChange>
{
    public override string Kind => DeviceEnabledChange.KindName;

    /// <summary>
    /// Stores {"enabled": true|false|null}; ReadEnabled returns a nullable, and a null is kept as a
    /// JSON null value.
    /// </summary>
    protected override JsonNode Capture(DeviceEnabledChange spec, IMachineReader machine) =>
        new JsonObject
        {
            // null means the device wasn't there; restoring then is an
            // honest "nothing to put back", not "enabled".
            ["enabled"] = machine.Devices.ReadEnabled(spec.InstanceId)
        };

    /// <summary>
    /// The JsonObject indexer returns null both for a missing key and for a null value, so either
    /// counts as not connected and blocks a faithful restore; Restore relies on this check having
    /// passed.
    /// </summary>
    protected override bool CanRestoreFaithfully(
        DeviceEnabledChange spec, JsonNode original, out string? reason)
    {
        reason = original["enabled"] is null ? Loc.T("The device isn't connected.") : null;
        return reason is null;
    }

    /// <summary>
    /// Compares a nullable read to a bool, so an absent device (null) never counts as applied.
    /// </summary>
    protected override bool IsApplied(DeviceEnabledChange spec, IMachineReader machine) =>
        machine.Devices.ReadEnabled(spec.InstanceId) == spec.Enabled;

    /// <summary>
    /// Both sides are nullable, so a device absent now matches an original captured while it was
    /// absent; e.g. captured false and now reading true gives false.
    /// </summary>
    protected override bool MatchesOriginal(
        DeviceEnabledChange spec, JsonNode original, IMachineReader machine) =>
        machine.Devices.ReadEnabled(spec.InstanceId) == original["enabled"]?.GetValue<bool>();

    /// <summary>
    /// A false return from SetEnabled becomes an exception that names the device and the state it
    /// should have reached.
    /// </summary>
    protected override void Apply(DeviceEnabledChange spec, IMachineWriter writer)
    {
        if (!writer.Devices.SetEnabled(spec.InstanceId, spec.Enabled))
            throw new InvalidOperationException(NotSwitched(spec.Enabled, spec.FriendlyName));
    }

    protected override void Restore(DeviceEnabledChange spec, JsonNode original, IMachineWriter writer)
    {
        // The null-forgiving read throws when the capture held null, which is the case
        // CanRestoreFaithfully refuses; a captured true re-enables the device.
        var enabled = original["enabled"]!.GetValue<bool>();
        if (!writer.Devices.SetEnabled(spec.InstanceId, enabled))
            throw new InvalidOperationException(NotSwitched(enabled, spec.FriendlyName));
    }

    /// <summary>
    /// Picks the message by the target state, so a failed restore to true says "turn on" even if
    /// Apply had been disabling.
    /// </summary>
    private static string NotSwitched(bool enabled, string device) =>
        enabled ? Loc.T($"Windows didn't turn on {device}.")
                : Loc.T($"Windows didn't turn off {device}.");

    protected override JsonNode Serialize(DeviceEnabledChange spec) =>
        new JsonObject
        {
            ["instance"] = spec.InstanceId,
            ["name"] = spec.FriendlyName,
            ["enabled"] = spec.Enabled
        };

    /// <summary>
    /// Each key must be present with the right JSON type; a missing one throws at the
    /// null-forgiving access.
    /// </summary>
    public override ChangeSpec DeserializeSpec(JsonNode json)
    {
        ArgumentNullException.ThrowIfNull(json);
        return new DeviceEnabledChange(
            json["instance"]!.GetValue<string>(),
            json["name"]!.GetValue<string>(),
            json["enabled"]!.GetValue<bool>());
    }

    protected override string DescribeTarget(DeviceEnabledChange spec) =>
        Loc.T($"Device \"{spec.FriendlyName}\"");

    protected override string DescribeDesired(DeviceEnabledChange spec) =>
        spec.Enabled ? Loc.T("On") : Loc.T("Off (disabled, like Device Manager)");

    public override string DescribeOriginal(JsonNode original)
    {
        ArgumentNullException.ThrowIfNull(original);
        // The pattern unwraps the nullable bool: true gives "On", false gives "Off", and null
        // gives "(not connected)".
        return original["enabled"]?.GetValue<bool>() is { } on ? Loc.T(on ? "On" : "Off") : Loc.T("(not connected)");
    }
}
