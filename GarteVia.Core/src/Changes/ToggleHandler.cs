/*
 * Supplies the capture, check, apply, restore, serialise and describe logic for on/off tweaks, so
 * a subclass only provides a UI label, a reader, a writer and a factory. The switch state is
 * recorded as an "enabled" property holding true, false or null. The private Original helper reads
 * that property back for every later step. A null record, meaning the switch couldn't be read,
 * blocks a faithful restore and makes Restore throw.
 */
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using System;
using System.Text.Json.Nodes;

namespace GarteVia.Core.Changes;

/// <summary>
/// Handles any <see cref="ToggleChange"/>: read the switch, write the switch.
/// </summary>
/// <typeparam name="TSpec">The tweak it applies.</typeparam>
public abstract class ToggleHandler<TSpec> : ChangeHandler<TSpec>
    where TSpec : ToggleChange
{
    /// <summary>What this switch is, in the words the UI shows — "Hibernation".</summary>
    protected abstract string What { get; }

    /// <summary>Reads the switch, or <see langword="null"/> when it can't be read.</summary>
    protected abstract bool? Read(IMachineReader machine);

    /// <summary>Writes the switch.</summary>
    protected abstract void Write(IMachineWriter writer, bool enabled);

    /// <summary>Builds the tweak for the stored <paramref name="enabled"/> state.</summary>
    protected abstract TSpec Create(bool enabled);

    /// <summary>
    /// An unreadable switch is still recorded, as a JSON null, so the record exists but its state
    /// is unknown.
    /// </summary>
    protected override JsonNode Capture(TSpec spec, IMachineReader machine) =>
        new JsonObject { ["enabled"] = Read(machine) };

    protected override bool CanRestoreFaithfully(TSpec spec, JsonNode original, out string? reason)
    {
        // The label is lower-cased for the sentence, so "Hibernation" becomes "hibernation".
        reason = Original(original) is null
            ? Loc.T($"Windows couldn't say whether {What.ToLowerInvariant()} is on, so it can't be put back exactly.")
            : null;
        return reason is null;
    }

    /// <summary>
    /// A null read never equals the wanted bool, so an unreadable switch counts as not applied.
    /// </summary>
    protected override bool IsApplied(TSpec spec, IMachineReader machine) =>
        Read(machine) == spec.Enabled;

    /// <summary>
    /// Both the current read and the recorded state must be known; a null on either side gives
    /// false.
    /// </summary>
    protected override bool MatchesOriginal(TSpec spec, JsonNode original, IMachineReader machine) =>
        Read(machine) is bool current && current == Original(original);

    protected override void Apply(TSpec spec, IMachineWriter writer) =>
        Write(writer, spec.Enabled);

    protected override void Restore(TSpec spec, JsonNode original, IMachineWriter writer) =>
        Write(writer, Original(original) ?? throw new InvalidOperationException(
            Loc.T($"The original {What.ToLowerInvariant()} state wasn't recorded.")));

    protected override JsonNode Serialize(TSpec spec) => new JsonObject
    {
        ["enabled"] = spec.Enabled,
    };

    public override ChangeSpec DeserializeSpec(JsonNode json)
    {
        ArgumentNullException.ThrowIfNull(json);
        // The stored flag goes through the subclass's Create, so the result carries the subclass's
        // concrete spec type.
        return Create(json["enabled"]!.GetValue<bool>());
    }

    protected override string DescribeTarget(TSpec spec) => What;

    protected override string DescribeDesired(TSpec spec) =>
        spec.Enabled ? Loc.T("On") : Loc.T("Off");

    public override string DescribeOriginal(JsonNode original) =>
        Original(original) switch
        {
            true => Loc.T("On"),
            false => Loc.T("Off"),
            _ => Loc.T("(unknown)"),
        };

    /// <summary>
    /// A stored JSON null comes back as a null node, so the null-conditional access yields null
    /// without calling GetValue.
    /// </summary>
    private static bool? Original(JsonNode? original) => original?["enabled"]?.GetValue<bool?>();
}
