/*
 * Gathers a hardware and firmware snapshot from WMI queries and the registry, and returns it as
 * one HardwareDetails record. Read runs the queries in sequence: memory modules, storage
 * reliability counters, physical disks joined to those counters by device id, fixed volumes, and
 * then board, BIOS and processor rows. It then adds TRIM, UEFI, Secure Boot and
 * virtualization-based security flags. The registry-backed flags come back as null when the value
 * has an unexpected type or the read fails with an I/O, access or security error, so callers can
 * tell "unknown" apart from "off".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Security;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Actions;
using GarteVia.Core.Hardware;
using GarteVia.Core.Machine;

namespace GarteVia.Platform.Hardware;

public sealed class HardwareDetailsReader : IHardwareDetailsReader
{
    private readonly IRegistryReader registry;

    private static readonly RegistryPath FileSystemKey =
        RegistryPath.Parse("HKLM\\SYSTEM\\CurrentControlSet\\Control\\FileSystem");
    private static readonly RegistryPath SecureBootKey =
        RegistryPath.Parse("HKLM\\SYSTEM\\CurrentControlSet\\Control\\SecureBoot\\State");

    public HardwareDetailsReader(IRegistryReader registry) => this.registry = registry;

    public HardwareDetails Read()
    {
        // Values WMI leaves empty become 0 for capacity and null for the speed and type fields, so
        // a module with unreadable properties is still listed.
        var memory = WindowsSystemFactsSource.Wmi(
                "SELECT Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType, Manufacturer, PartNumber, DeviceLocator " +
                "FROM Win32_PhysicalMemory", @"root\CIMV2")
            .Select(m => new MemoryModule(
                WindowsSystemFactsSource.ToULong(WindowsSystemFactsSource.Get(m, "Capacity")).GetValueOrDefault(),
                WindowsSystemFactsSource.ToULong(WindowsSystemFactsSource.Get(m, "Speed")) is { } speed ? (int)speed : null,
                WindowsSystemFactsSource.ToULong(WindowsSystemFactsSource.Get(m, "ConfiguredClockSpeed")) is { } configured ? (int)configured : null,
                WindowsSystemFactsSource.ToULong(WindowsSystemFactsSource.Get(m, "SMBIOSMemoryType")) is { } kind ? (int)kind : null,
                Text(m, "Manufacturer"), Text(m, "PartNumber"), Text(m, "DeviceLocator")))
            .ToList();

        // Rows without a DeviceId are dropped. When several rows share an id, compared
        // case-insensitively, only the first is kept, so the dictionary build never meets a
        // duplicate key.
        var counters = WindowsSystemFactsSource.Wmi(
                "SELECT DeviceId, Wear, Temperature, ReadErrorsUncorrected, WriteErrorsUncorrected, PowerOnHours " +
                "FROM MSFT_StorageReliabilityCounter", @"root\Microsoft\Windows\Storage")
            .Select(c => (Id: Text(c, "DeviceId"), Row: c))
            .Where(x => x.Id is not null)
            .GroupBy(x => x.Id!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Row, StringComparer.OrdinalIgnoreCase);

        // A disk with no FriendlyName is shown as "Drive". Media and bus codes outside the listed
        // cases fall to Unknown and Other. A missing BusType reads as 0 and so becomes
        // Unspecified.
        var drives = WindowsSystemFactsSource.Wmi(
                "SELECT DeviceId, FriendlyName, MediaType, BusType, Size, HealthStatus FROM MSFT_PhysicalDisk",
                @"root\Microsoft\Windows\Storage")
            .Select(d => new PhysicalDrive(
                Text(d, "FriendlyName") ?? "Drive",
                (WindowsSystemFactsSource.ToULong(WindowsSystemFactsSource.Get(d, "MediaType")) ?? 0UL) switch
                {
                    3 => DriveMedia.Hdd, 4 => DriveMedia.Ssd, _ => DriveMedia.Unknown
                },
                (WindowsSystemFactsSource.ToULong(WindowsSystemFactsSource.Get(d, "BusType")) ?? 0UL) switch
                {
                    11 => DriveBus.Sata, 17 => DriveBus.Nvme, 7 => DriveBus.Usb, 0 => DriveBus.Unspecified, _ => DriveBus.Other
                },
                WindowsSystemFactsSource.ToULong(WindowsSystemFactsSource.Get(d, "Size")).GetValueOrDefault())
            {
                // The counter row is attached only when the disk's DeviceId matches a key in
                // counters. Otherwise Health gets null and reports the status alone.
                Health = Health(d, Text(d, "DeviceId") is { } id && counters.TryGetValue(id, out var c) ? c : null)
            })
            .ToList();

        // The trailing backslash is trimmed so a value such as "C:\" matches the "C:" form used by
        // the volume ids. "C:" is the default when the variable is unset.
        var systemDrive = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd('\\');
        // Only DriveType 3 volumes with a non-empty id are kept. The system volume sorts first and
        // the rest follow by letter, so D:, C: (system) and E: come out as C:, D:, E:.
        var volumes = WindowsSystemFactsSource.Wmi(
                "SELECT DeviceID, VolumeName, Size, FreeSpace FROM Win32_LogicalDisk WHERE DriveType = 3", @"root\CIMV2")
            .Select(v => (Id: Text(v, "DeviceID") ?? string.Empty, Row: v))
            .Where(x => x.Id.Length > 0)
            .Select(x => new DriveVolume(x.Id, Text(x.Row, "VolumeName"),
                WindowsSystemFactsSource.ToULong(WindowsSystemFactsSource.Get(x.Row, "Size")).GetValueOrDefault(),
                WindowsSystemFactsSource.ToULong(WindowsSystemFactsSource.Get(x.Row, "FreeSpace")).GetValueOrDefault(),
                string.Equals(x.Id, systemDrive, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(v => v.IsSystem).ThenBy(v => v.Letter, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Board, BIOS and processor each take only the first returned row, so on a multi-processor
        // machine the clock speed comes from the first CPU only.
        var board = WindowsSystemFactsSource.Wmi(
                "SELECT Manufacturer, Product FROM Win32_BaseBoard", @"root\CIMV2")
            .FirstOrDefault();
        var bios = WindowsSystemFactsSource.Wmi(
                "SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS", @"root\CIMV2")
            .FirstOrDefault();
        var processor = WindowsSystemFactsSource.Wmi(
                "SELECT MaxClockSpeed FROM Win32_Processor", @"root\CIMV2")
            .FirstOrDefault();
        var (vbs, vbsIum) = DeviceGuard();

        return new HardwareDetails(
            memory, drives, volumes,
            new BoardInfo(Text(board, "Manufacturer"), Text(board, "Product"),
                Text(bios, "Manufacturer"), Text(bios, "SMBIOSBIOSVersion"),
                CimDate(Text(bios, "ReleaseDate"))),
            WindowsSystemFactsSource.ToULong(WindowsSystemFactsSource.Get(processor, "MaxClockSpeed")) is { } clock ? (int)clock : null,
            Trim(), FirmwareRestarter.IsUefi(), SecureBoot(), vbs, vbsIum);
    }

    /// <summary>
    /// Returns (null, null) when the DeviceGuard class yields no row. Otherwise VBS counts as on
    /// only when the status equals 2. The second flag is true only when VBS is on and the
    /// running-services list contains the id 2.
    /// </summary>
    private static (bool? vbs, bool? ium) DeviceGuard()
    {
        var guard = WindowsSystemFactsSource
            .Wmi("SELECT VirtualizationBasedSecurityStatus, SecurityServicesRunning FROM Win32_DeviceGuard",
                @"root\Microsoft\Windows\DeviceGuard")
            .FirstOrDefault();
        if (guard is null)
        {
            return (null, null);
        }

        var status = WindowsSystemFactsSource.ToULong(WindowsSystemFactsSource.Get(guard, "VirtualizationBasedSecurityStatus"));
        // A property that is not an array, for example when it is absent, gives an empty list, so
        // the second flag ends up false rather than failing.
        var running = WindowsSystemFactsSource.Get(guard, "SecurityServicesRunning") is Array servicesRunning
            ? servicesRunning.Cast<object>().Select(WindowsSystemFactsSource.ToULong).ToList()
            : [];
        var vbs = status == 2;
        return (vbs, vbs && running.Contains(2UL));
    }

    /// <summary>
    /// DisableDeleteNotification of 0 means TRIM is on, and an absent value is also taken as on. A
    /// non-DWORD value or a failed read gives null.
    /// </summary>
    private bool? Trim()
    {
        try
        {
            return registry.Read(FileSystemKey, "DisableDeleteNotification").Value switch
            {
                RegistryValue.DWord disable => disable.Value == 0,
                null => true,
                _ => null
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            return null;
        }
    }

    /// <summary>
    /// UEFISecureBootEnabled equal to 1 means on, and an absent value means off. A non-DWORD value
    /// or a failed read gives null.
    /// </summary>
    private bool? SecureBoot()
    {
        try
        {
            return registry.Read(SecureBootKey, "UEFISecureBootEnabled").Value switch
            {
                RegistryValue.DWord secureBoot => secureBoot.Value == 1,
                null => false,
                _ => null
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            return null;
        }
    }

    /// <summary>
    /// Status codes 0 to 2 map to Healthy, Warning and Unhealthy, and anything else, including a
    /// missing value, maps to Unknown. Without a counter row, wear, temperature, errors and
    /// power-on hours stay null.
    /// </summary>
    private static DriveHealth Health(ManagementBaseObject disk, ManagementBaseObject? counter)
    {
        var status = WindowsSystemFactsSource.ToULong(WindowsSystemFactsSource.Get(disk, "HealthStatus")) switch
        {
            0 => DriveHealthStatus.Healthy,
            1 => DriveHealthStatus.Warning,
            2 => DriveHealthStatus.Unhealthy,
            _ => DriveHealthStatus.Unknown
        };
        if (counter is null)
        {
            return new DriveHealth(status, null, null, null, null);
        }

        var temperature = (int?)WindowsSystemFactsSource.ToULong(WindowsSystemFactsSource.Get(counter, "Temperature"));
        var readErrors = WindowsSystemFactsSource.ToULong(WindowsSystemFactsSource.Get(counter, "ReadErrorsUncorrected"));
        var writeErrors = WindowsSystemFactsSource.ToULong(WindowsSystemFactsSource.Get(counter, "WriteErrorsUncorrected"));

        // Wear is reported as null when the temperature is missing or 0 and wear reads 0, since
        // that pattern is treated as the counters not being filled in. A temperature of 0 also
        // becomes null. The error total sums read and write errors with a missing side counted as
        // 0, so 3 and null give 3, and only both missing gives null.
        return new DriveHealth(
            status,
            (temperature is null or 0) && WindowsSystemFactsSource.ToULong(WindowsSystemFactsSource.Get(counter, "Wear")) is { } wear && wear == 0
                ? null
                : (int?)WindowsSystemFactsSource.ToULong(WindowsSystemFactsSource.Get(counter, "Wear")),
            temperature is 0 ? null : temperature,
            readErrors is null && writeErrors is null ? (long?)null : (long)((readErrors ?? 0UL) + (writeErrors ?? 0UL)),
            (int?)WindowsSystemFactsSource.ToULong(WindowsSystemFactsSource.Get(counter, "PowerOnHours")));
    }

    /// <summary>
    /// Non-string and whitespace-only values become null, and other text is returned trimmed.
    /// </summary>
    private static string? Text(ManagementBaseObject? o, string property) =>
        WindowsSystemFactsSource.Get(o, property) is string value && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;

    /// <summary>
    /// Only the first eight characters are parsed, as year, month and day with the invariant
    /// culture. Shorter or unparsable input gives null.
    /// </summary>
    internal static DateOnly? CimDate(string? value) => value is not null && value.Length >= 8
        && DateOnly.TryParseExact(value[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date : null;
}
