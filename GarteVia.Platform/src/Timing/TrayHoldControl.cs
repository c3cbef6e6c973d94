using GarteVia.Core.Timing;
using GarteVia.Platform.Processes;

namespace GarteVia.Platform.Timing;

/// <summary>
/// The separate timer-hold tray process, seen from outside: it is running while its session-local
/// mutex exists, and it ends when its stop event is set.
/// </summary>
public sealed class TrayHoldControl : ITrayHoldControl
{
    /// <summary>The mutex the timer-hold tray owns while it runs (TrayHost.TimerTrayName).</summary>
    private const string HoldMutexName = @"Local\GarteVia.TrayHold";

    public bool IsRunning => NamedObjects.MutexExists(HoldMutexName);

    public void Stop()
    {
        // No event means no hold is running, so there is nothing to stop.
        if (EventWaitHandle.TryOpenExisting(TrayHoldCommand.StopEventName, out var stop))
        {
            using (stop) stop.Set();
        }
    }

    /// <summary>
    /// The event a running hold waits on. Manual reset, so a Stop that comes before the tray starts
    /// waiting is not lost.
    /// </summary>
    public static EventWaitHandle CreateStopEvent() =>
        new(false, EventResetMode.ManualReset, TrayHoldCommand.StopEventName);
}
