/*
 * Sets whether Windows may power a device down to save power, with the device addressed by
 * instance name. The handler follows the same shape as the enabled-device handler. It captures the
 * current setting as nullable JSON and compares live reads against either the spec or that
 * capture. It writes through the machine writer and serializes the spec for round-tripping.
 */
using System.Text.Json.Nodes;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Changes;

/// <summary>
/// The "let Windows turn this device off to save power" checkbox. WiFi adapters
/// are the classic victim: Windows turns them off on idle and they come back
/// late or not at all.
/// </summary>
public sealed record DevicePowerChange(
    string InstanceName,
    string FriendlyName,
    bool Desired)
    : ChangeSpec
{
    public const string KindName = "device.powerManagement";

    public override string Kind => KindName;

    public override string TargetKey => $"{KindName}:{InstanceName}".ToUpperInvariant();
}

/// <summary>
/// No PowerShell, no InstanceName parsing, no assumption that the interface
/// object matches the registry key's tail.
/// </summary>
public sealed class DevicePowerHandler : ChangeHandler<DevicePowerChange>
{
    public override string Kind => DevicePowerChange.KindName;

    /// <summary>
    /// Captured under "enabled", while the serialized spec uses "desired"; the two JSON shapes are
    /// separate.
    /// </summary>
    protected override JsonNode Capture(DevicePowerChange spec, IMachineReader machine) =>
        new JsonObject
        {
            ["enabled"] = machine.Devices.ReadPowerSaving(spec.InstanceName)
        };

    /// <summary>
    /// A missing or null capture means the device wasn't found, so there is no faithful restore.
    /// </summary>
    protected override bool CanRestoreFaithfully(
        DevicePowerChange spec, JsonNode original, out string? reason)
    {
        reason = original["enabled"] is null ? Loc.T("The device isn't connected.") : null;
        return reason is null;
    }

    /// <summary>
    /// A null read never equals Desired, so an absent device is never reported as applied.
    /// </summary>
    protected override bool IsApplied(DevicePowerChange spec, IMachineReader machine) =>
        machine.Devices.ReadPowerSaving(spec.InstanceName) == spec.Desired;

    protected override bool MatchesOriginal(
        DevicePowerChange spec, JsonNode original, IMachineReader machine) =>
        machine.Devices.ReadPowerSaving(spec.InstanceName) == original["enabled"]?.GetValue<bool>();

    /// <summary>
    /// When WritePowerSaving returns false, Apply writes the opposite of Desired, ignores that
    /// second result, and throws; e.g. a failing Desired false leads to a write of true before the
    /// exception.
    /// </summary>
    protected override void Apply(DevicePowerChange spec, IMachineWriter writer)
    {
        if (writer.Devices.WritePowerSaving(spec.InstanceName, spec.Desired))
            return;

        writer.Devices.WritePowerSaving(spec.InstanceName, !spec.Desired);
        throw new InvalidOperationException(Loc.T(
            $"{spec.FriendlyName} stopped responding after the change, so it was put back."));
    }

    /// <summary>
    /// Unlike Apply, the result of this write is not checked; a null capture throws at the
    /// null-forgiving read.
    /// </summary>
    protected override void Restore(DevicePowerChange spec, JsonNode original, IMachineWriter writer) =>
        writer.Devices.WritePowerSaving(spec.InstanceName, original["enabled"]!.GetValue<bool>());

    /// <summary>
    /// These keys must match the ones DeserializeSpec reads; the bool is stored as "desired", not
    /// "enabled".
    /// </summary>
    protected override JsonNode Serialize(DevicePowerChange spec) =>
        new JsonObject
        {
            ["instance"] = spec.InstanceName,
            ["name"] = spec.FriendlyName,
            ["desired"] = spec.Desired
        };

    public override ChangeSpec DeserializeSpec(JsonNode json)
    {
        ArgumentNullException.ThrowIfNull(json);
        return new DevicePowerChange(
            json["instance"]!.GetValue<string>(),
            json["name"]!.GetValue<string>(),
            json["desired"]!.GetValue<bool>());
    }

    protected override string DescribeTarget(DevicePowerChange spec) =>
        Loc.T($"\"{spec.FriendlyName}\": allow Windows to turn it off to save power");

    protected override string DescribeDesired(DevicePowerChange spec) =>
        spec.Desired ? Loc.T("On") : Loc.T("Off");

    public override string DescribeOriginal(JsonNode original)
    {
        ArgumentNullException.ThrowIfNull(original);
        // A null capture gives "(not connected)"; otherwise the captured value gives On or Off.
        return original["enabled"]?.GetValue<bool>() is { } on ? Loc.T(on ? "On" : "Off") : Loc.T("(not connected)");
    }
}
