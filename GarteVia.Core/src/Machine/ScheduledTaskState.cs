/*
 * A scheduled task's read state; Missing is zero, so default(ScheduledTaskState) is Missing.
 */
namespace GarteVia.Core.Machine;

public enum ScheduledTaskState
{
    Missing,
    Enabled,
    Disabled,
}
