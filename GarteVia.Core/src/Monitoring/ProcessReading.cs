namespace GarteVia.Core.Monitoring;

/// <summary>
///     One process, measured. IoBytes is a cumulative byte count, read as a rate between two
///     samples.
/// </summary>
public sealed record ProcessReading(int Id, string Name, TimeSpan Cpu, ulong MemoryBytes, ulong IoBytes, string? Path = null, string? Description = null);
