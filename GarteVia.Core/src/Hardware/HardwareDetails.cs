namespace GarteVia.Core.Hardware;

/// <summary>A read-only snapshot of the machine's hardware: the RAM modules, the drives and volumes, the motherboard, and the firmware and security state.</summary>
/// <param name="Memory">The installed memory modules.</param>
/// <param name="Drives">The physical drives.</param>
/// <param name="Volumes">The mounted volumes.</param>
/// <param name="Board">The motherboard.</param>
/// <param name="CpuMaxClockMhz">The CPU's rated clock in MHz; <see langword="null"/> if not reported.</param>
/// <param name="TrimOn">Whether TRIM/UNMAP is enabled system-wide; <see langword="null"/> if undeterminable.</param>
/// <param name="Uefi">Whether the firmware is UEFI; <see langword="null"/> if undeterminable.</param>
/// <param name="SecureBoot">Whether Secure Boot is enabled.</param>
/// <param name="VbsRunning">Whether virtualization-based security is actually running.</param>
/// <param name="MemoryIntegrityOn">Whether Memory Integrity (HVCI) is on.</param>
public sealed record HardwareDetails(
    IReadOnlyList<MemoryModule> Memory,
    IReadOnlyList<PhysicalDrive> Drives,
    IReadOnlyList<DriveVolume> Volumes,
    BoardInfo Board,
    int? CpuMaxClockMhz,
    bool? TrimOn,
    bool? Uefi = null,
    bool? SecureBoot = null,
    bool? VbsRunning = null,
    bool? MemoryIntegrityOn = null)
{
    /// <summary>An all-blank snapshot.</summary>
    public static HardwareDetails Empty { get; } = new([], [], [], new BoardInfo(null, null, null, null, null), null, null, null, null, null, null);
}
