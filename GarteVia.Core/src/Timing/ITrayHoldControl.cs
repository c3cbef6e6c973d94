namespace GarteVia.Core.Timing;

/// <summary>Lets the window find out whether the separate <c>--timer-hold</c> process is still running.</summary>
public interface ITrayHoldControl
{
    /// <summary>
    /// Read again each time, because the process can exit by itself.
    /// </summary>
    bool IsRunning { get; }
    /// <summary>
    /// Ends the hold, which also ends its timer request.
    /// </summary>
    void Stop();
}
