namespace GarteVia.Core.Monitoring;

/// <summary>One on-demand reading of how busy the computer is.</summary>
/// <param name="CpuPercent">Whole-CPU load, 0–100.</param>
/// <param name="GpuPercent">GPU engine load, 0–100; null where readings fail.</param>
/// <param name="RamPercent">Used RAM, 0–100.</param>
/// <param name="RamUsedBytes">Bytes of RAM in use.</param>
/// <param name="RamTotalBytes">Total installed RAM.</param>
public sealed record UsageSample(
    double CpuPercent,
    double? GpuPercent,
    double RamPercent,
    ulong RamUsedBytes,
    ulong RamTotalBytes);
