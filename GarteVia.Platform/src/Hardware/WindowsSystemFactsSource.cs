/*
 * Builds one SystemFacts snapshot of this PC from WMI classes, machine registry values read
 * through the 64-bit view, and user32, kernel32 and powrprof calls. It also uses the display, GPU
 * scheduling, boot, power and network readers, with a PowerShell script as the network fallback.
 * Read clears the instance's timing list and wraps most steps in Timed, which records each
 * duration even when a step throws. Wmi, Get and ToULong turn a missing class, row, property or
 * non-numeric value into empty or null rather than an exception, so absent facts end up as
 * defaults. BitLocker comes last, either inside Read or later through ReadDeferred.
 */
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using GarteVia.Core.Machine;
using GarteVia.Core.Scripting;
using GarteVia.Core.SystemModel;
using GarteVia.Platform.Engine;
using GarteVia.Platform.Files;
using GarteVia.Platform.Network;
using GarteVia.Platform.Power;

namespace GarteVia.Platform.Hardware;

/// <summary>
/// This PC's facts, from the registry, WMI and Windows' own calls. With <see cref="DeferSlowFacts"/>
/// set, BitLocker (a slow WMI provider) is left out until <see cref="ReadDeferred"/>.
/// </summary>
public sealed partial class WindowsSystemFactsSource(IPowerShellRunner powerShell) : ISystemFactsSource
{
    private const string Cimv2 = @"root\CIMV2";
    private const int CleanBoot = 67, RemoteSession = 0x1000;
    private const int SystemPowerCapabilities = 4;

    /// <summary>
    /// Filled by Timed and cleared only at the start of Read, so a later ReadDeferred appends its
    /// BitLocker entry to the previous Read's list.
    /// </summary>
    private readonly List<(string Name, TimeSpan Elapsed)> _timings = [];

    // SYSTEM_POWER_STATUS (winbase.h).
    private struct PowerStatus
    {
        public byte AcLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public uint BatteryLifeTime, BatteryFullLifeTime;
    }

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetSystemPowerStatus(out PowerStatus status);

    [LibraryImport("user32.dll")]
    private static partial int GetSystemMetrics(int index);

    /// <summary>
    /// [Out] copies the array back after the call, which ModernStandby needs in order to read the
    /// capabilities.
    /// </summary>
    [LibraryImport("powrprof.dll")]
    private static partial uint CallNtPowerInformation(int level, nint input, uint inputLength, [Out] byte[] output, uint outputLength);

    /// <summary>Leave the slow facts for <see cref="ReadDeferred"/>, so the first read is short.</summary>
    public bool DeferSlowFacts { get; init; }

    /// <summary>How long each part of the last <see cref="Read"/> took.</summary>
    public IReadOnlyList<(string Name, TimeSpan Elapsed)> Timings => _timings;

    public SystemFacts Read()
    {
        _timings.Clear();
        // If WMI returns no row, computer is null and Get yields null, so manufacturer and model
        // become null and total memory 0.
        var computer = Timed("computer", () => Wmi(
            "SELECT Manufacturer, Model, TotalPhysicalMemory, PartOfDomain, HypervisorPresent FROM Win32_ComputerSystem", Cimv2).FirstOrDefault());
        var cpus = Timed("processor", () => Wmi(
            "SELECT Manufacturer, Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor", Cimv2).ToList());
        // Missing text properties become empty strings; a missing or non-numeric AdapterRAM
        // becomes null.
        var gpus = Timed("graphics", () => Wmi(
                "SELECT Name, PNPDeviceID, DriverVersion, DriverDate, AdapterRAM FROM Win32_VideoController", Cimv2)
            .Select(g => new GpuFacts
            {
                Name = Get(g, "Name") as string ?? string.Empty,
                PnpDeviceId = Get(g, "PNPDeviceID") as string ?? string.Empty,
                DriverVersion = Get(g, "DriverVersion") as string ?? string.Empty,
                DriverDate = HardwareDetailsReader.CimDate(Get(g, "DriverDate") as string),
                DedicatedMemoryBytes = ToULong(Get(g, "AdapterRAM")),
            }).ToList());
        // A missing capacity counts as 0, while missing speeds stay null.
        var memory = Timed("memory", () => Wmi("SELECT Capacity, Speed, ConfiguredClockSpeed FROM Win32_PhysicalMemory", Cimv2)
            .Select(m => new MemoryModuleFacts
            {
                CapacityBytes = ToULong(Get(m, "Capacity")) ?? 0,
                Speed = (int?)ToULong(Get(m, "Speed")),
                ConfiguredClockSpeed = (int?)ToULong(Get(m, "ConfiguredClockSpeed")),
            }).ToList());
        // Not timed. Each enclosure's ChassisTypes array is flattened, a row without an array adds
        // nothing, and an entry that isn't a number becomes 0.
        var chassis = Wmi("SELECT ChassisTypes FROM Win32_SystemEnclosure", Cimv2)
            .SelectMany(e => Get(e, "ChassisTypes") is Array types ? types.Cast<object>() : [])
            .Select(t => (int)(ToULong(t) ?? 0)).ToList();
        var (entra, workplace) = Timed("management", ManagementProbe.JoinState);
        var monitors = Timed("displays", () => new DisplayReader().Monitors());
        var boot = Timed("boot configuration", ReadBootConfig);
        // The Device Guard namespace may be absent; Wmi then returns no rows, guard is null and
        // CredentialGuard comes out false.
        var guard = Wmi("SELECT SecurityServicesRunning FROM Win32_DeviceGuard", @"root\Microsoft\Windows\DeviceGuard").FirstOrDefault();
        // The native table read is tried first, and the script runs only when that read returns
        // null. If the script's JSON can't be parsed, the facts get an empty NetworkFacts.
        var network = Timed("network", () => NetworkSnapshotReader.Read() ?? ParseNetworkSnapshot(powerShell.Run(Scripts.NetworkSnapshot).Json));
        GetSystemPowerStatus(out var battery);
        var scheme = ActiveScheme();

        // Cpu manufacturer and name come from the first processor row only, while cores and
        // logical processors add up all rows; for example, two rows of 8 cores give 16.
        // PrimaryRefreshRateHz is null when no display is marked main. For VbsLocked, either key
        // set to 1 is enough. UserChoiceProtection is false when the service key or its Start
        // value is missing.
        var facts = new SystemFacts
        {
            Os = Timed("Windows", ReadOs),
            Cpu = new CpuFacts
            {
                Manufacturer = Get(cpus.FirstOrDefault(), "Manufacturer") as string ?? string.Empty,
                Name = (Get(cpus.FirstOrDefault(), "Name") as string ?? string.Empty).Trim(),
                // Summed over the sockets.
                Cores = cpus.Sum(c => (int)(ToULong(Get(c, "NumberOfCores")) ?? 0)),
                LogicalProcessors = cpus.Sum(c => (int)(ToULong(Get(c, "NumberOfLogicalProcessors")) ?? 0)),
            },
            Gpus = gpus,
            MemoryModules = memory,
            TotalPhysicalMemoryBytes = ToULong(Get(computer, "TotalPhysicalMemory")) ?? 0,
            ChassisTypes = chassis,
            // 128 is "no system battery", 255 "unknown".
            HasBattery = battery.BatteryFlag is not (128 or 255),
            OnBattery = battery.AcLineStatus == 0,
            ModernStandby = ModernStandby(),
            ActivePowerScheme = scheme,
            ActivePowerSchemeName = scheme is { } s ? PowerReader.FriendlyName(s) : null,
            SystemManufacturer = Get(computer, "Manufacturer") as string,
            SystemModel = Get(computer, "Model") as string,
            HypervisorPresent = Get(computer, "HypervisorPresent") is true,
            PartOfDomain = Get(computer, "PartOfDomain") is true,
            EntraJoined = entra,
            WorkOrSchoolAccountAdded = workplace,
            MdmEnrolled = ManagementProbe.MdmEnrolled(),
            CleanBoot = GetSystemMetrics(CleanBoot),
            Session = ReadSession(),
            NativeArchitecture = RuntimeInformation.OSArchitecture switch
            {
                System.Runtime.InteropServices.Architecture.X64 => "x64",
                System.Runtime.InteropServices.Architecture.Arm64 => "ARM64",
                var other => other.ToString(),
            },
            PrimaryRefreshRateHz = monitors.FirstOrDefault(m => m.IsMain) is { } main ? (int)Math.Round(main.RefreshHz) : null,
            Monitors = monitors,
            GpuScheduling = Timed("GPU scheduling", GpuScheduling.Read),
            BootConfig = boot,
            // Locked by UEFI: Windows keeps it on whatever the registry says.
            VbsLocked = LocalNumber(@"SYSTEM\CurrentControlSet\Control\DeviceGuard", "Locked") == 1
                        || LocalNumber(@"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity", "Locked") == 1,
            // Security service 1 is Credential Guard.
            CredentialGuard = Get(guard, "SecurityServicesRunning") is Array running && running.Cast<object>().Any(r => ToULong(r) == 1),
            // The UserChoice Protection Driver, unless it is turned off (start type 4).
            UserChoiceProtection = LocalNumber(@"SYSTEM\CurrentControlSet\Services\UCPD", "Start") is { } start && start != 4,
            Network = network ?? new NetworkFacts(),
        };
        // With deferral, the facts come back without the BitLocker fields, for the caller to pass
        // to ReadDeferred later.
        return DeferSlowFacts ? facts : ReadDeferred(facts);
    }

    /// <summary>The facts <see cref="DeferSlowFacts"/> left out, added to <paramref name="facts"/>.</summary>
    public SystemFacts ReadDeferred(SystemFacts facts) => Timed("BitLocker", () =>
    {
        try
        {
            using var volume = BitLocker.SystemVolume();
            // No system volume to report on leaves the facts unchanged.
            if (volume is null) return facts;
            // Each protector ID is asked for its type in a separate GetKeyProtectorType call, and
            // a missing type becomes 0.
            var types = BitLocker.Protectors(volume, 0).Select(id =>
            {
                using var inParams = volume.GetMethodParameters("GetKeyProtectorType");
                inParams["VolumeKeyProtectorID"] = id;
                using var outParams = volume.InvokeMethod("GetKeyProtectorType", inParams, null);
                return (int)(ToULong(outParams["KeyProtectorType"]) ?? 0);
            }).ToList();
            // with makes a changed copy, so the facts passed in are left as they were.
            return facts with { BitLockerProtectionStatus = (int?)ToULong(volume["ProtectionStatus"]), BitLockerProtectorTypes = types };
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            // Any of these failures drops both BitLocker fields, including types already gathered,
            // and the step is still timed.
            return facts;
        }
    });

    /// <summary>Every row the query returns; none when WMI or the class isn't there, or refuses.</summary>
    public static IEnumerable<ManagementBaseObject> Wmi(string query, string scope)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(scope, query);
            // The rows are copied inside the try, so errors raised while WMI enumerates are caught
            // here too, and the searcher can be disposed before the rows are used.
            return [.. searcher.Get().Cast<ManagementBaseObject>()];
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>The property's value; null for a missing row or a property the class doesn't have.</summary>
    public static object? Get(ManagementBaseObject? row, string property)
    {
        if (row is null) return null;
        // The indexer throws ManagementException for a property the class doesn't have.
        try { return row[property]; }
        catch (ManagementException) { return null; }
    }

    /// <summary>Any WMI number (or numeric text) as an unsigned 64-bit value; null when it isn't one.</summary>
    public static ulong? ToULong(object? value)
    {
        if (value is null) return null;
        // Examples: an int 8 gives 8, the text "16" gives 16, true gives 1, -1 overflows and gives
        // null, and "abc" gives null.
        try { return Convert.ToUInt64(value, CultureInfo.InvariantCulture); }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { return null; }
    }

    /// <summary>The network-snapshot script's output, used when the IP helper table can't be read.</summary>
    internal static NetworkFacts? ParseNetworkSnapshot(string? json)
    {
        try
        {
            var node = json is null ? null : JsonNode.Parse(json);
            // Accepts a single object or an array of them and uses the first; null, a number or an
            // empty array give null.
            if ((node is JsonArray array ? array.FirstOrDefault() : node) is not JsonObject snapshot) return null;
            // A field of the wrong JSON type makes GetValue throw InvalidOperationException, which
            // nulls the whole snapshot, not just that field. A missing or unreadable interfaceGuid
            // becomes Guid.Empty, and an empty pnpDeviceId becomes null.
            return new NetworkFacts
            {
                DefaultRouteInterfaceIndex = snapshot["defaultRouteInterfaceIndex"]?.GetValue<int>(),
                DefaultRouteV6InterfaceIndex = snapshot["defaultRouteV6InterfaceIndex"]?.GetValue<int>(),
                DefaultGateway = snapshot["defaultGateway"]?.GetValue<string>(),
                Adapters = [.. (snapshot["adapters"] as JsonArray ?? []).OfType<JsonObject>().Select(a => new AdapterFacts
                {
                    InterfaceGuid = Guid.TryParse(a["interfaceGuid"]?.GetValue<string>(), out var guid) ? guid : Guid.Empty,
                    InterfaceIndex = a["interfaceIndex"]?.GetValue<int>() ?? 0,
                    Name = a["name"]?.GetValue<string>() ?? string.Empty,
                    Description = a["description"]?.GetValue<string>() ?? string.Empty,
                    Status = a["status"]?.GetValue<string>() ?? string.Empty,
                    PnpDeviceId = a["pnpDeviceId"]?.GetValue<string>() is { Length: > 0 } pnp ? pnp : null,
                    NdisPhysicalMedium = a["ndisPhysicalMedium"]?.GetValue<int>() ?? 0,
                    Virtual = a["virtual"]?.GetValue<bool>() ?? false,
                    HardwareInterface = a["hardwareInterface"]?.GetValue<bool>() ?? false,
                    Hidden = a["hidden"]?.GetValue<bool>() ?? false,
                    LinkSpeed = a["linkSpeed"]?.GetValue<string>(),
                })],
            };
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    private static OsFacts ReadOs()
    {
        const string version = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        // Build is 0 when CurrentBuildNumber is missing or not a number. ProductType maps LanmanNT
        // to 2, ServerNT to 3, and anything else, a missing value included, to 1. SMode needs
        // SkuPolicyRequired to be exactly 1.
        return new OsFacts
        {
            Build = int.TryParse(LocalText(version, "CurrentBuildNumber"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var build) ? build : 0,
            Ubr = (int)(LocalNumber(version, "UBR") ?? 0),
            DisplayVersion = LocalText(version, "DisplayVersion"),
            EditionId = LocalText(version, "EditionID"),
            ProductType = LocalText(@"SYSTEM\CurrentControlSet\Control\ProductOptions", "ProductType") switch
            {
                "LanmanNT" => 2,
                "ServerNT" => 3,
                _ => 1,
            },
            SMode = LocalNumber(@"SYSTEM\CurrentControlSet\Control\CI\Policy", "SkuPolicyRequired") == 1,
        };
    }

    private static SessionFacts ReadSession()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // With no interactive user found, both interactive fields are null.
        var user = InteractiveUser.Find();
        return new SessionFacts
        {
            IsElevated = Environment.IsPrivilegedProcess,
            ProcessUserSid = identity.User?.Value ?? string.Empty,
            ProcessUserName = identity.Name,
            InteractiveUserSid = user?.Sid,
            InteractiveUserName = user?.Name,
            IsRemoteSession = GetSystemMetrics(RemoteSession) != 0,
        };
    }

    private static BootConfigReading ReadBootConfig()
    {
        var boot = new BootElements();
        var hypervisor = boot.ReadCurrent(BcdElements.HypervisorLaunchType, BcdValueType.Integer);
        var tick = boot.ReadCurrent(BcdElements.DisableDynamicTick, BcdValueType.Boolean);
        // A null reading of either element makes the whole reading unavailable. An element that
        // reads fine but doesn't exist gives null for just that value.
        return hypervisor is null || tick is null
            ? BootConfigReading.Unavailable("The boot configuration couldn't be read.")
            : new BootConfigReading(true, hypervisor.Exists ? hypervisor.Integer : null, tick.Exists ? tick.Boolean : null);
    }

    private static Guid? ActiveScheme()
    {
        // If the active scheme can't be read, both the scheme and its name are null in the facts.
        try { return new PowerReader().GetActiveScheme(); }
        catch (InvalidOperationException) { return null; }
    }

    private static bool ModernStandby()
    {
        // SYSTEM_POWER_CAPABILITIES: AoAc is the BOOLEAN at offset 20.
        var capabilities = new byte[128];
        // A non-zero status from the call gives false rather than an exception.
        return CallNtPowerInformation(SystemPowerCapabilities, 0, 0, capabilities, (uint)capabilities.Length) == 0 && capabilities[20] != 0;
    }

    private static string? LocalText(string key, string name) => LocalValue(key, name) as string;

    /// <summary>
    /// A value stored as text gives null rather than being parsed. A REG_DWORD comes back as int,
    /// so one with its top bit set is negative and ToULong turns it into null.
    /// </summary>
    private static ulong? LocalNumber(string key, string name) => LocalValue(key, name) is { } value and not string ? ToULong(value) : null;

    private static object? LocalValue(string key, string name)
    {
        // Registry64 reads the native keys even from a 32-bit process, and each lookup opens and
        // closes the keys afresh.
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var opened = machine.OpenSubKey(key);
        // A missing key or value gives null.
        return opened?.GetValue(name);
    }

    private T Timed<T>(string name, Func<T> read)
    {
        var started = Stopwatch.GetTimestamp();
        // The duration is added in finally, so a step that throws still appears in Timings as its
        // exception leaves.
        try { return read(); }
        finally { _timings.Add((name, Stopwatch.GetElapsedTime(started))); }
    }
}
