/*
 * Records the current TCP auto-tuning level as text, sets a new level, and can set the recorded
 * level back. Levels are plain strings compared ordinally, so a difference in case counts as a
 * different level. The restore check requires both the wanted level and the recorded level to pass
 * TcpAutoTuning.IsLevel.
 */
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using System;
using System.Text.Json.Nodes;

namespace GarteVia.Core.Changes;

/// <summary>
/// Sets the TCP receive window auto-tuning level.
/// </summary>
public sealed class TcpAutoTuningHandler : ChangeHandler<TcpAutoTuningChange>
{
    public override string Kind => TcpAutoTuningChange.KindName;

    protected override JsonNode Capture(TcpAutoTuningChange spec, IMachineReader machine) =>
        new JsonObject { ["level"] = machine.Tcp.ReadAutoTuningLevel() };

    protected override bool CanRestoreFaithfully(
        TcpAutoTuningChange spec, JsonNode original, out string? reason)
    {
        // The spec's level is checked first, so when both levels are invalid the reason given is
        // the one about the wanted level.
        reason = !TcpAutoTuning.IsLevel(spec.Level)
            ? Loc.T("Not a TCP auto-tuning level.")
            : !TcpAutoTuning.IsLevel(Level(original)!)
                ? Loc.T("The current TCP auto-tuning level couldn't be read.")
                : null;

        return reason is null;
    }

    /// <summary>
    /// The comparison is ordinal, so "Normal" and "normal" don't match and the tweak reads as not
    /// applied.
    /// </summary>
    protected override bool IsApplied(TcpAutoTuningChange spec, IMachineReader machine) =>
        string.Equals(machine.Tcp.ReadAutoTuningLevel(), spec.Level, StringComparison.Ordinal);

    protected override bool MatchesOriginal(
        TcpAutoTuningChange spec, JsonNode original, IMachineReader machine)
        => string.Equals(machine.Tcp.ReadAutoTuningLevel(), Level(original), StringComparison.Ordinal);

    protected override void Apply(TcpAutoTuningChange spec, IMachineWriter writer) =>
        writer.Tcp.SetAutoTuningLevel(spec.Level);

    /// <summary>
    /// A missing recorded level throws instead of writing null to the machine.
    /// </summary>
    protected override void Restore(TcpAutoTuningChange spec, JsonNode original, IMachineWriter writer) =>
        writer.Tcp.SetAutoTuningLevel(
            Level(original) ?? throw new InvalidOperationException(Loc.T("No original TCP auto-tuning level.")));

    protected override JsonNode Serialize(TcpAutoTuningChange spec) => new JsonObject
    {
        ["level"] = spec.Level,
    };

    public override ChangeSpec DeserializeSpec(JsonNode json)
    {
        ArgumentNullException.ThrowIfNull(json);
        return new TcpAutoTuningChange(json["level"]!.GetValue<string>());
    }

    protected override string DescribeTarget(TcpAutoTuningChange spec) =>
        Loc.T("TCP receive window auto-tuning");

    /// <summary>
    /// Shows the raw level string as it stands, untranslated.
    /// </summary>
    protected override string DescribeDesired(TcpAutoTuningChange spec) => spec.Level;

    public override string DescribeOriginal(JsonNode original) =>
        Level(original) ?? Loc.T("(unknown)");

    /// <summary>
    /// Returns null when the record or its "level" property is absent.
    /// </summary>
    private static string? Level(JsonNode? original) => original?["level"]?.GetValue<string>();
}
