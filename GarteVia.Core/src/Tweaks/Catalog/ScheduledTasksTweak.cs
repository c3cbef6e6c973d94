using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// Windows scheduled tasks, turned off in bulk. Choice values are full task paths.
/// </summary>
public sealed class ScheduledTasksTweak : DeclarativeTweak
{
    /// <summary>
    /// Each value is a full task path, which is also used for the declared targets.
    /// </summary>
    public required IReadOnlyList<TweakChoiceValue> Tasks { get; init; }

    /// <summary>
    /// Built once on first use because Tasks is only set by an init accessor and is empty while the
    /// constructor runs.
    /// </summary>
    private TweakChoice? _choice;

    public override TweakChoice? Choice => _choice ??= new TweakChoice(
        "Tasks to turn off",
        Tasks,
        MultiSelect: true);

    /// <summary>
    /// One target per listed task, whether or not it is picked, so conflict checks see every task
    /// this tweak may touch.
    /// </summary>
    public override IReadOnlyList<TargetPattern> DeclaredTargets =>
        [.. Tasks.Select(t => TargetPattern.For(new ScheduledTaskChange(t.Value, Enabled: false)))];

    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context)
    {
        // No option means all of them.
        var picked = context.Option is null ? Tasks : Choice!.Picked(context.Option);
        // Only enabled tasks are changed: those already disabled or not on this PC are skipped, so
        // nothing is recorded to undo for them; when none is enabled, the list is empty.
        return
        [
            .. picked
                .Where(t => context.Machine.ScheduledTasks.Read(t.Value) == ScheduledTaskState.Enabled)
                .Select(t => new ScheduledTaskChange(t.Value, Enabled: false)),
        ];
    }
}
