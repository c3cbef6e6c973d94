/*
 * Holds an immutable, init-only snapshot of machine facts covering the operating system, CPU,
 * GPUs, memory, chassis and power, virtualisation, device join state, session, displays, boot
 * configuration, BitLocker, security settings and network. Records of this type can be copied with
 * a `with` expression to change single values. Unset lists come back empty rather than null.
 */
using GarteVia.Core.Machine;

namespace GarteVia.Core.SystemModel;

/// <summary>
/// Immutable snapshot of the machine — what the planner reads to decide which tweaks
/// apply.
/// </summary>
public sealed record SystemFacts
{
    /// <summary>
    /// Os, Cpu and Session are required, so an object initializer that omits any of them does not
    /// compile.
    /// </summary>
    public required OsFacts Os { get; init; }
    public required CpuFacts Cpu { get; init; }
    /// <summary>
    /// Each list defaults to an empty array, so consumers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<GpuFacts> Gpus { get; init; } = [];
    public IReadOnlyList<MemoryModuleFacts> MemoryModules { get; init; } = [];
    public ulong TotalPhysicalMemoryBytes { get; init; }

    /// <summary>SMBIOS system-enclosure chassis types.</summary>
    public IReadOnlyList<int> ChassisTypes { get; init; } = [];
    public bool HasBattery { get; init; }
    public bool OnBattery { get; init; }
    public bool ModernStandby { get; init; }
    /// <summary>
    /// Null means no scheme GUID was recorded; ActivePowerSchemeName is a separate nullable value.
    /// </summary>
    public Guid? ActivePowerScheme { get; init; }
    public string? ActivePowerSchemeName { get; init; }

    /// <summary>SMBIOS system manufacturer/model.</summary>
    public string? SystemManufacturer { get; init; }
    public string? SystemModel { get; init; }

    /// <summary>A CPUID hypervisor-present bit is set — we are running inside a VM.</summary>
    public bool HypervisorPresent { get; init; }
    public bool PartOfDomain { get; init; }
    public bool EntraJoined { get; init; }
    public bool WorkOrSchoolAccountAdded { get; init; }
    public bool MdmEnrolled { get; init; }

    public int CleanBoot { get; init; }
    public required SessionFacts Session { get; init; }
    /// <summary>
    /// Falls back to "x64" when the producer sets nothing, so an unset value looks the same as a
    /// real x64 reading.
    /// </summary>
    public string NativeArchitecture { get; init; } = "x64";
    public int? PrimaryRefreshRateHz { get; init; }
    public IReadOnlyList<MonitorInfo> Monitors { get; init; } = [];
    public IReadOnlyList<GpuSchedulingCaps> GpuScheduling { get; init; } = [];
    public BootConfigReading BootConfig { get; init; }
    /// <summary>
    /// Null means no status was recorded, which is distinct from every numeric status value.
    /// </summary>
    public int? BitLockerProtectionStatus { get; init; }
    public IReadOnlyList<int> BitLockerProtectorTypes { get; init; } = [];
    public bool VbsLocked { get; init; }
    public bool CredentialGuard { get; init; }
    public bool UserChoiceProtection { get; init; }
    /// <summary>
    /// Defaults to a fresh NetworkFacts instance rather than null.
    /// </summary>
    public NetworkFacts Network { get; init; } = new();
}
