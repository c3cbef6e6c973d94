using GarteVia.Core.Monitoring;

namespace GarteVia.Core.Measure;

/// <summary>One stretch of the usage log, with the busiest programs in it.</summary>
public sealed record UsageSlice(TimeSpan From, TimeSpan To, IReadOnlyList<BusyProgram> Programs);

/// <summary>
/// A program weighed against stutters, carrying its peak CPU and I/O.
/// </summary>
public sealed record StutterSuspect(
    string Name,
    string DisplayName,
    int Stutters,
    int Total,
    double PeakCpuPercent,
    double PeakIoBytesPerSecond)
{
    /// <summary>Whether the CPU peak reached 3%.</summary>
    public bool ByCpu => PeakCpuPercent >= StutterFinder.CpuSpikeMin;
}
