namespace GarteVia.Core.Machine;

/// <summary>Reads a scheduled task. Never writes.</summary>
public interface IScheduledTaskReader
{
    /// <summary>
    /// Missing is its own answer, so a task absent on this machine is never reported as off.
    /// </summary>
    ScheduledTaskState Read(string taskPath);
}
