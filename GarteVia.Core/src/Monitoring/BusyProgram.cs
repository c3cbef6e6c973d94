namespace GarteVia.Core.Monitoring;

/// <summary>
///     One program folded out of one or more processes: rates, not cumulative counters.
/// </summary>
public sealed record BusyProgram(string Name, string DisplayName, string? Path, double CpuPercent, ulong MemoryBytes, double IoBytesPerSecond, IReadOnlyList<int> ProcessIds);
