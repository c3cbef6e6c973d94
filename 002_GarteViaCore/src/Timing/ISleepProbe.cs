namespace GarteVia.Core.Timing;

/// <summary>One observed <c>Sleep(1)</c> oversleep, in ms.</summary>
public interface ISleepProbe
{
    /// <summary>
    /// Gives one sample. Take many samples to compare timer settings.
    /// </summary>
    double SleepOnce();
}
