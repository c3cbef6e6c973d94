using System.Management;
using System.Runtime.InteropServices;
using GarteVia.Core.Measure;

namespace GarteVia.Platform.Monitoring;

/// <summary>
/// The graphics card's heat, clock and limits through NVML (NVIDIA only), and the processor's
/// effective speed and performance limit from Windows' processor counters.
/// </summary>
public sealed class ThermalProbe : IThermalProbe, IDisposable
{
    /// <summary>One row per processor and group, and the "_Total" row this reads.</summary>
    private const string CpuQuery =
        "SELECT Name, ProcessorFrequency, PercentProcessorPerformance, PercentPerformanceLimit FROM Win32_PerfFormattedData_Counters_ProcessorInformation";

    private readonly Lazy<Nvml?> _nvml = new(Nvml.Open);

    public ThermalSample Sample()
    {
        var (tempC, clockMhz, heat, power) = _nvml.Value?.Sample() ?? (null, null, null, null);
        var (cpuMhz, limit) = Cpu();
        return new ThermalSample(tempC, clockMhz, heat, power, cpuMhz, limit);
    }

    /// <summary>
    /// The nominal frequency times the share of it the processor runs at (over 100% in boost),
    /// and the percentage of its performance it is allowed; nulls where the counters are missing.
    /// </summary>
    private static (double? Mhz, double? LimitPercent) Cpu()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\CIMV2", CpuQuery);
            using var rows = searcher.Get();
            foreach (var row in rows)
            {
                using (row)
                {
                    if (!string.Equals(row["Name"] as string, "_Total", StringComparison.Ordinal)) continue;
                    var nominal = Convert.ToDouble(row["ProcessorFrequency"]);
                    var performance = Convert.ToDouble(row["PercentProcessorPerformance"]);
                    return (nominal > 0 ? nominal * performance / 100 : null, Convert.ToDouble(row["PercentPerformanceLimit"]));
                }
            }
        }
        catch (Exception e) when (e is ManagementException or COMException or UnauthorizedAccessException)
        {
        }
        return (null, null);
    }

    public void Dispose()
    {
        if (_nvml.IsValueCreated) _nvml.Value?.Dispose();
    }
}
