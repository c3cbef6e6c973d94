namespace GarteVia.Core.Timing;

/// <summary>The tray background process's requested timer resolution.</summary>
public enum TimerHoldLevel
{
    /// <summary>
    /// Off means no request is made.
    /// </summary>
    Off,
    OneMs,
    HalfMs,
    /// <summary>
    /// Tuned is neither the one ms level nor the half ms level.
    /// </summary>
    Tuned,
}
