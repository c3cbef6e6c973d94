namespace GarteVia.Core.Timing;

/// <summary>How long one <c>Sleep(1)</c> took in all, in ms.</summary>
public interface ISleepProbe
{
    /// <summary>
    /// Gives one sample. Take many samples to compare timer settings.
    /// </summary>
    double SleepOnce();
}
