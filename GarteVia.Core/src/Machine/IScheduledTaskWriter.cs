namespace GarteVia.Core.Machine;

/// <summary>Turns a scheduled task on or off. Off is recoverable, delete is not, so this never deletes.</summary>
public interface IScheduledTaskWriter
{
    /// <summary>
    /// The task must exist, so check that Read does not return Missing first.
    /// </summary>
    void SetEnabled(string taskPath, bool enabled);
}
