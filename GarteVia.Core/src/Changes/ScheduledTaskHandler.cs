/*
 * Records a scheduled task's state as its enum name, enables or disables the task, and can put the
 * recorded state back. Capture stores the state text under "state". The private State helper
 * parses that text back and is shared by the restore check, the match check, Restore and
 * DescribeOriginal. A spec serialises as its task path and its desired flag.
 */
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using System;
using System.Text.Json.Nodes;

namespace GarteVia.Core.Changes;

/// <summary>
/// Turns a scheduled task off and back on.
/// </summary>
/// <remarks>
/// This stops a task from <i>running</i>; it doesn't delete it.
/// </remarks>
public sealed class ScheduledTaskHandler : ChangeHandler<ScheduledTaskChange>
{
    public override string Kind => ScheduledTaskChange.KindName;

    protected override JsonNode Capture(ScheduledTaskChange spec, IMachineReader machine) =>
        new JsonObject { ["state"] = machine.ScheduledTasks.Read(spec.TaskPath).ToString() };

    protected override bool CanRestoreFaithfully(
        ScheduledTaskChange spec, JsonNode original, out string? reason)
    {
        // A missing or unparsable "state" yields null, which is refused the same way as Missing.
        var state = State(original);

        // There's nothing to re-enable when the task was already gone.
        reason = state is null or ScheduledTaskState.Missing
            ? Loc.T("This task isn't on this PC.")
            : null;

        return reason is null;
    }

    /// <summary>
    /// Missing, or any state other than the wanted one, counts as not applied.
    /// </summary>
    protected override bool IsApplied(ScheduledTaskChange spec, IMachineReader machine) =>
        machine.ScheduledTasks.Read(spec.TaskPath)
            == (spec.Enabled ? ScheduledTaskState.Enabled : ScheduledTaskState.Disabled);

    /// <summary>
    /// If the recorded state couldn't be parsed, null never equals the state just read, so this
    /// returns false.
    /// </summary>
    protected override bool MatchesOriginal(
        ScheduledTaskChange spec, JsonNode original, IMachineReader machine) =>
        machine.ScheduledTasks.Read(spec.TaskPath) == State(original);

    protected override void Apply(ScheduledTaskChange spec, IMachineWriter writer) =>
        writer.ScheduledTasks.SetEnabled(spec.TaskPath, spec.Enabled);

    /// <summary>
    /// Only a recorded Enabled re-enables the task, and any other recorded state disables it.
    /// </summary>
    protected override void Restore(ScheduledTaskChange spec, JsonNode original, IMachineWriter writer) =>
        writer.ScheduledTasks.SetEnabled(spec.TaskPath, State(original) == ScheduledTaskState.Enabled);

    protected override JsonNode Serialize(ScheduledTaskChange spec) => new JsonObject
    {
        ["task"] = spec.TaskPath,
        ["enabled"] = spec.Enabled,
    };

    public override ChangeSpec DeserializeSpec(JsonNode json)
    {
        ArgumentNullException.ThrowIfNull(json);
        return new ScheduledTaskChange(
            json["task"]!.GetValue<string>(),
            json["enabled"]!.GetValue<bool>());
    }

    protected override string DescribeTarget(ScheduledTaskChange spec) =>
        Loc.T($"Scheduled task {spec.TaskPath}");

    protected override string DescribeDesired(ScheduledTaskChange spec) =>
        spec.Enabled ? Loc.T("Enabled") : Loc.T("Disabled");

    /// <summary>
    /// The { } arm catches parsed values not listed above, such as an undefined number, and prints
    /// them as they stand.
    /// </summary>
    public override string DescribeOriginal(JsonNode original) =>
        State(original) switch
        {
            ScheduledTaskState.Enabled => Loc.T("Enabled"),
            ScheduledTaskState.Disabled => Loc.T("Disabled"),
            ScheduledTaskState.Missing => Loc.T("Missing"),
            { } other => other.ToString(),
            _ => Loc.T("(unknown)"),
        };

    /// <summary>
    /// Enum.TryParse here is case-sensitive and also accepts numeric text such as "1", mapping it
    /// to that underlying value, while null text simply fails and gives null.
    /// </summary>
    private static ScheduledTaskState? State(JsonNode? original) =>
        Enum.TryParse<ScheduledTaskState>(original?["state"]?.GetValue<string>(), out var state)
            ? state
            : null;
}
