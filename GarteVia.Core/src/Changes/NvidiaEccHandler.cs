/*
 * Manages one NVIDIA card's ECC memory setting, picked by its UUID. Capture records the card's
 * pending ECC mode as a nullable "enabled" value in JSON. IsApplied and MatchesOriginal compare
 * the live pending mode with the desired or captured value. Restore writes the captured value
 * back, and a null capture blocks a faithful restore. Specs round-trip through the uuid, name and
 * enabled keys.
 */
using System.Text.Json.Nodes;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Changes;

public sealed record NvidiaEccChange(string Uuid, string GpuName, bool Enabled) : ChangeSpec
{
    public const string KindName = "nvidia.ecc";
    public override string Kind => KindName;
    /// <summary>
    /// Upper-casing keeps the key the same whatever the UUID's case: "nvidia.ecc:gpu-ab" becomes
    /// "NVIDIA.ECC:GPU-AB". This matches the case-insensitive card lookup.
    /// </summary>
    public override string TargetKey => $"{KindName}:{Uuid}".ToUpperInvariant();
}

// Graphics => NVIDIA ECC memory, one setting per card. The change lands in the pending mode,
// so it only takes effect after a restart.
public sealed class NvidiaEccHandler : ChangeHandler<NvidiaEccChange>
{
    public override string Kind => NvidiaEccChange.KindName;

    /// <summary>
    /// Returns null when no listed card has the UUID. The comparison ignores case.
    /// </summary>
    private static NvidiaEccState? Card(IMachineReader machine, string uuid) =>
        machine.NvidiaEcc.List().FirstOrDefault(c => string.Equals(c.Uuid, uuid, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// When the card is absent, "enabled" is stored as null rather than omitted.
    /// </summary>
    protected override JsonNode Capture(NvidiaEccChange spec, IMachineReader machine) =>
        new JsonObject { ["enabled"] = Card(machine, spec.Uuid)?.Pending };

    // A card that isn't there to read, or that nvidia-smi refuses to read: nothing to put back
    protected override bool CanRestoreFaithfully(NvidiaEccChange spec, JsonNode original, out string? reason)
    {
        reason = original["enabled"] is null ? Loc.T("The card isn't there, or nvidia-smi can't read its ECC mode.") : null;
        return reason is null;
    }

    /// <summary>
    /// A missing card gives null, which never equals a bool, so the change counts as not applied.
    /// </summary>
    protected override bool IsApplied(NvidiaEccChange spec, IMachineReader machine)
        => Card(machine, spec.Uuid)?.Pending == spec.Enabled;

    /// <summary>
    /// A missing card and a null capture compare equal under lifted nullable equality, so this
    /// returns true.
    /// </summary>
    protected override bool MatchesOriginal(NvidiaEccChange spec, JsonNode original, IMachineReader machine)
        => Card(machine, spec.Uuid)?.Pending == original["enabled"]?.GetValue<bool>();

    protected override void Apply(NvidiaEccChange spec, IMachineWriter writer) => writer.NvidiaEcc.Set(spec.Uuid, spec.Enabled);
    /// <summary>
    /// Assumes a captured value exists, which CanRestoreFaithfully checks. A null value would throw
    /// here.
    /// </summary>
    protected override void Restore(NvidiaEccChange spec, JsonNode original, IMachineWriter writer) => writer.NvidiaEcc.Set(spec.Uuid, original["enabled"]!.GetValue<bool>());

    protected override JsonNode Serialize(NvidiaEccChange spec) => new JsonObject
    {
        ["uuid"] = spec.Uuid, ["name"] = spec.GpuName, ["enabled"] = spec.Enabled,
    };

    /// <summary>
    /// A missing or wrongly typed key throws rather than yielding a default.
    /// </summary>
    public override ChangeSpec DeserializeSpec(JsonNode json)
    {
        ArgumentNullException.ThrowIfNull(json);
        return new NvidiaEccChange(
            json["uuid"]!.GetValue<string>(),
            json["name"]!.GetValue<string>(),
            json["enabled"]!.GetValue<bool>());
    }

    protected override string DescribeTarget(NvidiaEccChange spec) => Loc.T($"{spec.GpuName}: ECC memory (after a restart)");
    protected override string DescribeDesired(NvidiaEccChange spec) => spec.Enabled ? Loc.T("On") : Loc.T("Off");

    public override string DescribeOriginal(JsonNode original)
    {
        ArgumentNullException.ThrowIfNull(original);
        // A null capture is shown as "(not available)" instead of throwing.
        return original["enabled"]?.GetValue<bool>() switch
        {
            true => Loc.T("On"),
            false => Loc.T("Off"),
            null => Loc.T("(not available)"),
        };
    }
}
