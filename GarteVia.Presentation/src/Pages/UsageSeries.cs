namespace GarteVia.Presentation.Pages;

/// <summary>Which resource a history chart is showing.</summary>
public enum UsageSeries
{
    /// <summary>
    /// Cpu is zero, so a default chart shows the CPU series.
    /// </summary>
    Cpu = 0,
    Gpu = 1,
    Ram = 2
}
