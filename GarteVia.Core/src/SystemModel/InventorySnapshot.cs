/*
 * Immutable records holding raw CPU, GPU, memory-module and session facts; they carry no logic and
 * use init-only properties, so an instance cannot change once built.
 */
namespace GarteVia.Core.SystemModel;

/// <summary>
/// Raw hardware and session facts: CPU, GPU, RAM modules, session, and elevation identity.
/// </summary>
public sealed record CpuFacts
{
    public string Manufacturer { get; init; }
    public string Name { get; init; }
    public int Cores { get; init; }
    public int LogicalProcessors { get; init; }
}

public sealed record GpuFacts
{
    public string Name { get; init; }
    public string PnpDeviceId { get; init; }
    public string DriverVersion { get; init; }
    public DateOnly? DriverDate { get; init; }
    /// <summary>
    /// Unsigned and nullable, so an unset size stays distinct from zero bytes.
    /// </summary>
    public ulong? DedicatedMemoryBytes { get; init; }
}

public sealed record MemoryModuleFacts
{
    public ulong CapacityBytes { get; init; }
    public int? Speed { get; init; }
    public int? ConfiguredClockSpeed { get; init; }
}

public sealed record SessionFacts
{
    public bool IsElevated { get; init; }
    public string ProcessUserSid { get; init; }
    /// <summary>
    /// The process identity is non-nullable, while the interactive user's SID and name are nullable
    /// and may be left unset.
    /// </summary>
    public string? InteractiveUserSid { get; init; }
    public string? InteractiveUserName { get; init; }
    public string ProcessUserName { get; init; }
    public bool IsRemoteSession { get; init; }
}
