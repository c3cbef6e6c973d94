/*
 * Manages Windows System Restore through the SystemRestore WMI class in root\default, the
 * registry, and srclient.dll for deletion. GetAvailability checks, in order, the policy switches,
 * the WMI class and the SPP client list for the system drive, and returns at the first one that
 * decides. Create, Restore and Enable invoke WMI methods and treat ReturnValue 0 as success.
 * NewestSequenceNumber, NewestCreatedUtc and List each run their own WMI query, so two calls may
 * see different restore points.
 */
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using GarteVia.Core.Engine;

namespace GarteVia.Platform.Engine;

public sealed class RestorePointService : IRestorePointService, IRestorePointCatalog
{
    private const string Scope = @"\\.\root\default";
    private const string SppClients = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SPP\Clients";
    private const string SystemRestoreClient = "{09F7EDC5-294E-4180-AF6A-FB0E6A0E9513}";

    // Removes a restore point by its sequence number; returns 0 on success.
    [DllImport("srclient.dll")]
    private static extern int SRRemoveRestorePoint(uint sequenceNumber);

    /// <summary>
    /// Checks the System Restore policy switches first, then whether WMI
    /// exposes the SystemRestore class, and last whether the system drive is
    /// among the locations System Restore protects.
    /// </summary>
    public RestorePointAvailability GetAvailability()
    {
        // The 64-bit registry view is opened explicitly, so a 32-bit process reads the same policy
        // and SPP keys as a 64-bit one rather than the redirected WOW6432Node copies.
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using (var policy = baseKey.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows NT\SystemRestore"))
        {
            // The `is 1` pattern matches only a boxed int, which is how a DWORD value of 1 comes
            // back. A missing key or value leaves policy checks false and falls through.
            if (policy?.GetValue("DisableSR") is 1 || policy?.GetValue("DisableConfig") is 1)
                return RestorePointAvailability.Disabled;
        }

        // A ManagementException while binding the class counts as absent; other exceptions
        // propagate to the caller.
        if (!ClassExists()) return RestorePointAvailability.NotAvailable;

        using var clients = baseKey.OpenSubKey(SppClients);
        // For example, a system directory of C:\Windows gives the root "C:\", which is trimmed to
        // "C:" and becomes the marker "(C%3A)".
        var drive = Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\') ?? "C:";

        // SPP lists each protected drive in the form "(C%3A)".
        var marker = "(" + drive.Replace(":", "%3A", StringComparison.Ordinal) + ")";
        // A missing key, a value that isn't a multi-string, or no entry containing the marker all
        // give Covered rather than Available.
        var healthy = clients?.GetValue(SystemRestoreClient) is string[] locations
                      && locations.Any(v => v.Contains(marker, StringComparison.OrdinalIgnoreCase));
        return healthy ? RestorePointAvailability.Available : RestorePointAvailability.Covered;
    }

    /// <summary>
    /// The sequence number of the newest restore point, or null if there isn't
    /// one, or the query fails.
    /// </summary>
    public long? NewestSequenceNumber() => Newest()?.Sequence;

    /// <summary>
    /// The newest restore point's CreationTime in UTC, or null if there isn't
    /// one, or the query fails.
    /// </summary>
    public DateTimeOffset? NewestCreatedUtc() => Newest()?.Created;

    /// <summary>Turns System Restore back on for the system drive.</summary>
    public bool TryEnableProtection()
    {
        using var clazz = new ManagementClass(Scope, "SystemRestore", null);
        using var inParams = clazz.GetMethodParameters("Enable");
        // Unlike the marker in GetAvailability, this keeps the trailing backslash, for example
        // "C:\".
        inParams["Drive"] = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
        using var outParams = clazz.InvokeMethod("Enable", inParams, null);
        return Convert.ToUInt32(outParams["ReturnValue"], CultureInfo.InvariantCulture) == 0;
    }

    public void Create(string description)
    {
        using var clazz = new ManagementClass(Scope, "SystemRestore", null);
        using var inParams = clazz.GetMethodParameters("CreateRestorePoint");
        inParams["Description"] = description;
        inParams["RestorePointType"] = 12U; // MODIFY_SETTINGS
        inParams["EventType"] = 100U;       // BEGIN_SYSTEM_CHANGE
        using var outParams = clazz.InvokeMethod("CreateRestorePoint", inParams, null);
        var code = Convert.ToUInt32(outParams["ReturnValue"], CultureInfo.InvariantCulture);
        // A nonzero ReturnValue becomes an exception that carries the code, whereas the other WMI
        // calls return false.
        if (code != 0) throw new InvalidOperationException($"CreateRestorePoint returned {code}.");
    }

    private static bool ClassExists()
    {
        try
        {
            using var clazz = new ManagementClass(Scope, "SystemRestore", null);
            // Get forces the class to be fetched; constructing ManagementClass alone doesn't touch
            // WMI.
            clazz.Get();
            return true;
        }
        catch (ManagementException)
        {
            return false;
        }
    }

    private static (long Sequence, DateTimeOffset Created)? Newest()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(Scope,
                "SELECT SequenceNumber, CreationTime FROM SystemRestore");
            using var results = searcher.Get();
            (long Sequence, DateTimeOffset Created)? best = null;
            foreach (ManagementObject point in results.Cast<ManagementObject>())
                using (point)
                {
                    var sequence = Convert.ToInt64(point["SequenceNumber"], CultureInfo.InvariantCulture);
                    // WMI returns CreationTime as a DMTF string; it is converted to local time,
                    // then to UTC, so the offset is always zero.
                    var created = new DateTimeOffset(ManagementDateTimeConverter.ToDateTime((string)point["CreationTime"]).ToUniversalTime());
                    // The newest point is chosen by the highest sequence number, not by
                    // CreationTime.
                    if (best == null || sequence > best.Value.Sequence) best = (sequence, created);
                }
            return best;
        }
        catch (ManagementException)
        {
            return null;
        }
    }

    public IReadOnlyList<RestorePointInfo> List()
    {
        // The sequence number is the ordering, newest first.
        var points = new List<RestorePointInfo>();
        using (var searcher = new ManagementObjectSearcher(Scope,
                   "SELECT SequenceNumber, Description, CreationTime, RestorePointType FROM SystemRestore"))
        {
            foreach (ManagementObject point in searcher.Get())
                using (point)
                {
                    points.Add(new RestorePointInfo(
                        Convert.ToInt64(point["SequenceNumber"], CultureInfo.InvariantCulture),
                        point["Description"] as string ?? string.Empty,
                        new DateTimeOffset(ManagementDateTimeConverter.ToDateTime(point["CreationTime"] as string ?? string.Empty).ToUniversalTime()),
                        Convert.ToInt32(point["RestorePointType"], CultureInfo.InvariantCulture)));
                }
            // Unlike Newest, this query catches no ManagementException, so WMI failures reach the
            // caller.
            var ordered = new List<RestorePointInfo>(points.OrderByDescending(p => p.Sequence));
            return ordered.AsReadOnly();
        }
    }

    /// <summary>
    /// The checked cast throws OverflowException for a negative sequence or one above uint.MaxValue
    /// instead of wrapping to another restore point's number.
    /// </summary>
    public bool Delete(long sequence) => SRRemoveRestorePoint(checked((uint)sequence)) == 0;

    public bool ScheduleRestore(long sequence)
    {
        using var clazz = new ManagementClass(Scope, "SystemRestore", null);
        using var inParams = clazz.GetMethodParameters("Restore");
        // The same checked cast as in Delete applies here.
        inParams["SequenceNumber"] = checked((uint)sequence);
        using var outParams = clazz.InvokeMethod("Restore", inParams, null);
        return Convert.ToUInt32(outParams["ReturnValue"], CultureInfo.InvariantCulture) == 0;
    }
}
