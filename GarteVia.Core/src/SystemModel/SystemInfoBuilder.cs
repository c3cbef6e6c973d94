/*
 * Turns a SystemFacts snapshot into a per-area SystemInfo without touching the machine: Build maps
 * each area in turn and hands CPU, GPU, virtualization, form factor, management, HAGS and memory
 * speed to the helpers below. Order matters, because GPUs are classified before the virtualization
 * check, which reads their vendors, and that result then feeds the form-factor choice. GPU
 * classification rests on PCI vendor IDs cut from PnP device IDs, name substrings and a regex for
 * Intel Arc cards. The only shared state is the static lookup sets and the regex, which are never
 * written after initialization.
 */
using System.Text.RegularExpressions;

namespace GarteVia.Core.SystemModel;

/// <summary>Pure classification of <see cref="SystemFacts"/> into per-area <see cref="SystemInfo"/>.</summary>
public static class SystemInfoBuilder
{
    public const int MinimumBuild = 19041; // Windows 10 version 2004 – early enough for every capability we query.
    /// <summary>
    /// Used together with ProductType == 1 in Build, so a build at or above this number with any
    /// other product type is not reported as Windows 11.
    /// </summary>
    public const int FirstWindows11Build = 22000;

    public static SystemInfo Build(SystemFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);

        // Any ProductType other than 1 counts as server, so build 22631 with ProductType 3 gives
        // IsWin11 false and IsServer true.
        var os = new OsInfo(
            Build: facts.Os.Build,
            Ubr: facts.Os.Ubr,
            DisplayVersion: facts.Os.DisplayVersion,
            EditionId: facts.Os.EditionId,
            IsWin11: facts.Os.Build >= FirstWindows11Build && facts.Os.ProductType == 1,
            IsServer: facts.Os.ProductType != 1,
            IsSMode: facts.Os.SMode);

        // GPUs are classified first because ClassifyVirt treats a machine whose adapters are all
        // virtual as a VM.
        var gpus = facts.Gpus.Select(ClassifyGpu).ToList();
        var virt = ClassifyVirt(facts, gpus);

        // A reported total of zero falls back to summing module capacities in decimal and casting
        // back, so two 8589934592-byte modules give 17179869184, and no modules give 0.
        var memory = new MemoryInfo(
            TotalBytes: facts.TotalPhysicalMemoryBytes != 0
                ? facts.TotalPhysicalMemoryBytes
                : (ulong)facts.MemoryModules.Sum(m => (decimal)m.CapacityBytes),
            SpeedMts: MemorySpeed(facts.MemoryModules));

        // The virtualization result matters here: a VM with no known chassis code and no battery
        // becomes Desktop instead of Unknown.
        var formFactor = ClassifyFormFactor(facts.ChassisTypes, facts.HasBattery, virt.IsVirtualMachine);

        var power = new PowerInfo(facts.ActivePowerScheme, facts.ActivePowerSchemeName, facts.ModernStandby, facts.OnBattery);

        // CleanBoot 1 maps to SafeMode and 2 to SafeModeWithNetworking, and every other value,
        // including 0, means Normal.
        var boot = new BootInfo(Mode: facts.CleanBoot switch { 1 => BootMode.SafeMode, 2 => BootMode.SafeModeWithNetworking, _ => BootMode.Normal }, Config: facts.BootConfig);

        // UserMismatch is true only when both SIDs are present and differ, ignoring case, so a
        // missing SID yields false.
        var session = new SessionInfo(
            IsElevated: facts.Session.IsElevated,
            UserMismatch: facts.Session.InteractiveUserSid is not null && facts.Session.ProcessUserSid is not null
                && !string.Equals(facts.Session.InteractiveUserSid, facts.Session.ProcessUserSid, StringComparison.OrdinalIgnoreCase),
            InteractiveUserName: facts.Session.InteractiveUserName,
            IsRemote: facts.Session.IsRemoteSession);

        // Upper-casing lets "amd64" match, while values such as "x86" fall to Other.
        var arch = facts.NativeArchitecture.ToUpperInvariant() switch
        {
            "X64" or "AMD64" => Architecture.X64,
            "ARM64" => Architecture.Arm64,
            _ => Architecture.Other,
        };

        var security = ClassifyManagement(facts);

        // A null network snapshot stays null, and null monitor facts become an empty list; sorting
        // on IsMain descending puts true first and keeps the other monitors in their original
        // order.
        return new SystemInfo(
            Os: os, Cpu: ClassifyCpu(facts.Cpu), Gpus: gpus, Memory: memory,
            FormFactor: formFactor, Power: power, Virt: virt, Security: security,
            Boot: boot, Session: session, Arch: arch,
            PrimaryRefreshRateHz: facts.PrimaryRefreshRateHz,
            Hags: ClassifyHags(facts.GpuScheduling),
            Network: facts.Network is null ? null : NetworkInfo.Classify(facts.Network))
        {
            // Main display first so predicates resolving monitor.FirstOrDefault() see it.
            Monitors = [.. (facts.Monitors ?? []).OrderByDescending(m => m.IsMain)],
        };
    }

    /// <summary>
    /// Null caps give null, unlike an empty list, which gives all three flags false; software
    /// adapters are ignored, and each flag is true when any hardware adapter reports it, so the
    /// flags may come from different adapters.
    /// </summary>
    public static HagsInfo? ClassifyHags(IReadOnlyList<Machine.GpuSchedulingCaps>? caps)
    {
        if (caps is null) return null;
        var real = caps.Where(c => !c.IsSoftware).ToList();
        return new HagsInfo(
            Supported: real.Any(c => c.HwSchSupported),
            Enabled: real.Any(c => c.HwSchEnabled),
            EnabledByDefault: real.Any(c => c.HwSchEnabledByDefault));
    }

    public static CpuInfo ClassifyCpu(CpuFacts cpu)
    {
        ArgumentNullException.ThrowIfNull(cpu);
        // A null name becomes "Unknown CPU"; the manufacturer string must match exactly and
        // case-sensitively, otherwise the name is searched for Snapdragon, then Intel, then AMD.
        var name = (cpu.Name ?? "Unknown CPU").Trim();
        var vendor = cpu.Manufacturer switch
        {
            "GenuineIntel" => CpuVendor.Intel,
            "AuthenticAMD" => CpuVendor.Amd,
            _ => name.Contains("Snapdragon", StringComparison.OrdinalIgnoreCase) ? CpuVendor.Qualcomm
               : name.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? CpuVendor.Intel
               : name.Contains("AMD", StringComparison.OrdinalIgnoreCase) ? CpuVendor.Amd
               : CpuVendor.Unknown,
        };
        // X3D also needs more than 8 cores, so an AMD X3D name with 16 cores sets the flag and one
        // with 8 does not.
        var isX3d = vendor == CpuVendor.Amd && name.Contains("X3D", StringComparison.OrdinalIgnoreCase) && cpu.Cores > 8;
        return new CpuInfo(vendor, name, cpu.Cores, cpu.LogicalProcessors, isX3d);
    }

    /// <summary>SMBIOS chassis types of portable devices.</summary>
    private static readonly HashSet<int> LaptopChassis = [8, 9, 10, 11, 12, 14, 18, 21, 30, 31, 32];

    /// <summary>SMBIOS chassis types of stationary devices.</summary>
    private static readonly HashSet<int> DesktopChassis = [3, 4, 5, 6, 7, 13, 15, 16, 17, 23, 24, 34, 35, 36];

    /// <summary>PCI vendor IDs that indicate an emulated/remote adapter regardless of the product name.</summary>
    private static readonly HashSet<string> VirtualGpuVendors = new(StringComparer.Ordinal)
    {
        "1414", // Microsoft
        "15AD", // VMware
        "80EE", // Oracle VirtualBox
        "1234", // Bochs/QEMU standard VGA
        "1AF4", // Red Hat/Virtio
        "1B36", // Red Hat QXL
    };

    /// <summary>
    /// These are upper-case and compared ordinally against the upper-cased manufacturer and model
    /// in ClassifyVirt.
    /// </summary>
    private static readonly string[] VmManufacturerHints = ["VMWARE", "INNOTEK", "VIRTUALBOX", "QEMU", "XEN", "PARALLELS", "BOCHS"];

    public static GpuInfo ClassifyGpu(GpuFacts gpu)
    {
        ArgumentNullException.ThrowIfNull(gpu);
        var name = (gpu.Name ?? "Unknown display adapter").Trim();
        var pnp = gpu.PnpDeviceId ?? string.Empty;

        // Yields null when the PnP ID has no usable VEN_ token, so name checks alone can then mark
        // the adapter virtual.
        var pciVendor = PciVendor(pnp);
        var isPciAttached = pnp.StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase);

        // Either test is enough: a listed PCI vendor ID, or one of the listed phrases anywhere in
        // the name.
        var isVirtual = (pciVendor is not null && VirtualGpuVendors.Contains(pciVendor))
            || name.Contains("Basic Display", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Basic Render", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Remote Display", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase);

        // ACPI\QCOM is only checked when the vendor ID is not one of the known ones, and virtual
        // adapters never get a hardware vendor.
        var vendor = isVirtual ? GpuVendor.Virtual
            : pciVendor switch
            {
                "10DE" => GpuVendor.Nvidia,
                "1002" or "1022" => GpuVendor.Amd, // 1022 = AMD Advanced Micro Devices (Inc.)
                "8086" => GpuVendor.Intel,
                _ when pnp.StartsWith("ACPI\\QCOM", StringComparison.OrdinalIgnoreCase) => GpuVendor.Qualcomm,
                _ => GpuVendor.Unknown,
            };

        // Only genuine discrete/integrated silicon that the PCI bus reports is safe to use for tweaks like "disable the dGPU".
        var isReal = !isVirtual && (isPciAttached || vendor == GpuVendor.Qualcomm);
        // Nvidia is always discrete, AMD unless IsAmdIntegratedName matches, and Intel only when
        // the Arc regex matches; Qualcomm can be physical but is never discrete.
        var isDiscrete = isReal && vendor switch
        {
            GpuVendor.Nvidia => true,
            GpuVendor.Amd => !IsAmdIntegratedName(name),
            GpuVendor.Intel => IntelArcCard.IsMatch(name),
            _ => false,
        };

        // The PnP ID is passed through unchanged, so it may be null, while Name is the trimmed or
        // defaulted value.
        return new GpuInfo(
            Name: name,
            Vendor: vendor,
            IsPhysical: isReal,
            IsDiscrete: isDiscrete,
            PnpDeviceId: gpu.PnpDeviceId,
            DriverVersion: gpu.DriverVersion,
            DriverDate: gpu.DriverDate);
    }

    /// <summary>AMD iGPU labels on handhelds and laptops — never treat these as dGPU for "disable discrete" prompts.</summary>
    private static bool IsAmdIntegratedName(string name)
    {
        // These exact strings are matched in full, ignoring case, so added words stop the match.
        if (name.Equals("AMD Radeon(TM) Graphics", StringComparison.OrdinalIgnoreCase)
            || name.Equals("AMD Radeon Graphics", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Vega iGPU families, when the driver string names them.
        if (name.Contains("Vega", StringComparison.OrdinalIgnoreCase) && name.Contains("Graphics", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // For example "AMD Radeon(TM) 780M" returns true here, while any name containing RX is
        // left to the later checks.
        if (name.Contains("Radeon(TM) 7", StringComparison.OrdinalIgnoreCase) && !name.Contains("RX", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (name.Contains("Radeon 7", StringComparison.OrdinalIgnoreCase) && name.Contains('M', StringComparison.Ordinal) && !name.Contains("RX", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // For example "AMD Radeon 890M" returns true; "Radeon RX 8" names never match, because the
        // substring needs "Radeon 8" with nothing between.
        return name.Contains("Radeon 8", StringComparison.OrdinalIgnoreCase) && !name.Contains("RX", StringComparison.OrdinalIgnoreCase);
    }

    // Anchored "ARC x" avoids Intel UHD / HD names; the model token must look like A/B-series cards (not GPU codenames).
    private static readonly Regex IntelArcCard = new(
        @"\bArc\s*(\(TM\))?\s+(Pro\s+)?[AB]\d{2,3}M?\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Laptop codes or a battery win over desktop codes: [3, 9] gives Laptop, [3] without a battery
    /// gives Desktop, and [] gives Desktop in a VM and Unknown otherwise.
    /// </summary>
    public static FormFactor ClassifyFormFactor(IReadOnlyList<int> chassisTypes, bool hasBattery, bool isVirtualMachine)
    {
        ArgumentNullException.ThrowIfNull(chassisTypes);
        if (chassisTypes.Any(LaptopChassis.Contains) || hasBattery)
        {
            return FormFactor.Laptop; // a battery means a mobile device even if its chassis label is odd.
        }

        if (chassisTypes.Any(DesktopChassis.Contains) || isVirtualMachine)
        {
            return FormFactor.Desktop;
        }

        return FormFactor.Unknown;
    }

    /// <summary>
    /// A machine counts as virtual when any of three signals fires: a manufacturer or model hint,
    /// the sandbox account, or only virtual adapters.
    /// </summary>
    private static VirtInfo ClassifyVirt(SystemFacts facts, IReadOnlyList<GpuInfo> gpus)
    {
        var manufacturer = (facts.SystemManufacturer ?? string.Empty).ToUpperInvariant();
        var model = (facts.SystemModel ?? string.Empty).ToUpperInvariant();
        // Microsoft alone is not enough because it appears on physical hardware too; it counts
        // only when the model also contains VIRTUAL.
        var isVmSignature = VmManufacturerHints.Any(h => manufacturer.Contains(h, StringComparison.Ordinal) || model.Contains(h, StringComparison.Ordinal))
            || (manufacturer.Contains("MICROSOFT", StringComparison.Ordinal) && model.Contains("VIRTUAL", StringComparison.Ordinal));

        // Windows Sandbox runs as WDAGUtilityAccount; it counts as virtual because nothing persists across the session.
        var isSandbox = string.Equals(facts.Session.ProcessUserName, "WDAGUtilityAccount", StringComparison.OrdinalIgnoreCase)
            || string.Equals(facts.Session.InteractiveUserName, "WDAGUtilityAccount", StringComparison.OrdinalIgnoreCase);

        // Virtual GPUs are detected by PCI vendor above, not by the manufacturer string.
        var hasVirtualGpu = gpus.Count > 0 && gpus.All(g => g.Vendor == GpuVendor.Virtual);
        // No GPUs at all leave hasVirtualGpu false, and one virtual adapter beside a real one does
        // not count; HypervisorPresent is passed on but never affects IsVirtualMachine.
        var isVirtualMachine = isVmSignature || isSandbox || hasVirtualGpu;
        return new VirtInfo(isVirtualMachine, isSandbox, facts.HypervisorPresent);
    }

    private static SecurityInfo ClassifyManagement(SystemFacts facts)
    {
        // Report the strongest management source: a domain, then Entra ID, then MDM.
        string? provider = facts.PartOfDomain ? "a work domain"
            : facts.EntraJoined ? "Microsoft Entra ID (work or school)"
            : facts.MdmEnrolled ? "a device management service (MDM)"
            : null;
        // Status 0 is Off, 1 is On, and anything else is Unknown; HasRecoveryProtector is null
        // when the protector list is null and true when any type is 2 or 3.
        var bitlocker = new BitLockerInfo(
            facts.BitLockerProtectionStatus switch { 0 => BitLockerStatus.Off, 1 => BitLockerStatus.On, _ => BitLockerStatus.Unknown },
            HasRecoveryProtector: facts.BitLockerProtectorTypes?.Any(t => t == 3 || t == 2));

        return new SecurityInfo(
            IsManaged: provider is not null,
            ManagedBy: provider,
            WorkOrSchoolAccountAdded: facts.WorkOrSchoolAccountAdded,
            BitLocker: bitlocker,
            VbsLocked: facts.VbsLocked,
            CredentialGuard: facts.CredentialGuard,
            UserChoiceProtection: facts.UserChoiceProtection);
    }

    /// <summary>
    /// For each module the configured clock is used when it is above zero, otherwise the rated
    /// speed: modules (3200 configured) and (no configured, 2933 rated) give 2933, and an empty or
    /// all-zero list gives null.
    /// </summary>
    private static int? MemorySpeed(IReadOnlyList<MemoryModuleFacts> modules)
    {
        // Report the slowest module's running clock: that is what actually limits the platform.
        var speeds = modules.Select(m => m.ConfiguredClockSpeed is > 0 ? m.ConfiguredClockSpeed : m.Speed)
            .Where(s => s is > 0).Select(s => s!.Value).ToList();
        return speeds.Count == 0 ? null : speeds.Min();
    }

    private static string? PciVendor(string pnp)
    {
        var i = pnp.IndexOf("VEN_", StringComparison.OrdinalIgnoreCase);
        // The four characters after the first VEN_ are returned upper-cased, so
        // "PCI\VEN_10de&DEV_..." gives "10DE"; the result is null when VEN_ is absent or fewer
        // than four characters follow it.
        return i < 0 || pnp.Length < i + 8 ? null : pnp.Substring(i + 4, 4).ToUpperInvariant();
    }
}
