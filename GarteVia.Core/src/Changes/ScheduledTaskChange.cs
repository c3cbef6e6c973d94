/*
 * Identifies a scheduled-task on/off tweak, with one target per task path.
 */
namespace GarteVia.Core.Changes;

/// <summary>Whether a scheduled task runs.</summary>
public sealed record ScheduledTaskChange(string TaskPath, bool Enabled) : ChangeSpec
{
    public const string KindName = "task.enabled";

    public override string Kind => KindName;

    /// <summary>
    /// For example, path "\Foo" gives "TASK.ENABLED:\FOO".
    /// </summary>
    public override string TargetKey => $"{KindName}:{TaskPath}".ToUpperInvariant();
}
