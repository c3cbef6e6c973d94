using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;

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
        Tasks);

    /// <summary>
    /// One target per listed task, whether or not it is picked, so conflict checks see every task
    /// this tweak may touch.
    /// </summary>
    public override IReadOnlyList<TargetPattern> DeclaredTargets =>
        [.. Tasks.Select(t => TargetPattern.For(new ScheduledTaskChange(t.Value, enable: false)))];

    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context)
    {
        // No option means all of them.
        var picked = context.Option is null ? Tasks : Choice.Picked(context.Option);
        // Tasks that are already disabled are skipped, so nothing is recorded to undo for them;
        // when every task is already disabled, the list is empty.
        return
        [
            .. picked
                .Where(t => context.Machine.ScheduledTasks.Read(t.Value) != TaskState.Disabled)
                .Select(t => new ScheduledTaskChange(t.Value, enable: false)),
        ];
    }
}
