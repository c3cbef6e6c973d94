namespace GarteVia.Core.Timing;

/// <summary>Reads and requests the system timer resolution.</summary>
public interface ITimerResolution
{
    /// <summary>
    /// The current resolution and the range it allows.
    /// </summary>
    TimerResolutionInfo Query();
    /// <summary>Null if the request could not be made.</summary>
    double? Request(double milliseconds);
    /// <summary>Safe to call even when nothing was requested, for use in a <c>finally</c>.</summary>
    void Release();
}
