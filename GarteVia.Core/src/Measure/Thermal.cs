namespace GarteVia.Core.Measure;

/// <summary>One reading of the GPU &amp; CPU sensors during a measurement.</summary>
public sealed record ThermalSample(double? GpuTempC, double? GpuClockMhz,
                                   bool? GpuHeatSlowdown, bool? GpuPowerLimit,
                                   double? CpuMhz, double? CpuLimitPercent);

/// <summary>The whole run, in the report: what the GPU &amp; CPU were doing — heat, clock, limits.</summary>
public sealed record ThermalSummary(int Samples, double? GpuMaxTempC, double? GpuAverageClockMhz,
                                    double? GpuHeatSlowdownShare, double? GpuPowerLimitShare,
                                    double? CpuAverageMhz, double? CpuLimitedShare);
