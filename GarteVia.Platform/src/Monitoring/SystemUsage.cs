using System.Management;
using System.Runtime.InteropServices;
using GarteVia.Core.Monitoring;

namespace GarteVia.Platform.Monitoring;

/// <summary>
/// Whole-machine load: processor time from the kernel's idle and busy counters between two
/// readings, memory from the memory status, and the graphics card from NVML on an NVIDIA card or
/// Windows' GPU counters on any other.
/// </summary>
public sealed partial class SystemUsage : ISystemUsage
{
    /// <summary>GPU Engine counters, one row per process and engine; which engine is in the name.</summary>
    private const string GpuQuery = "SELECT Name, UtilizationPercentage FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine";

    private readonly Lazy<Nvml?> _nvml = new(Nvml.Open);
    /// <summary>Taken at construction, so even the first reading spans some time.</summary>
    private (ulong Idle, ulong Busy) _last = Times();

    private struct MemoryStatus
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GlobalMemoryStatusEx(ref MemoryStatus status);

    public UsageSample Sample()
    {
        var memory = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        GlobalMemoryStatusEx(ref memory);
        var used = memory.TotalPhys - memory.AvailPhys;
        return new UsageSample(Cpu(), _nvml.Value?.Load() ?? Gpu(), memory.TotalPhys == 0 ? 0 : used * 100.0 / memory.TotalPhys, used, memory.TotalPhys);
    }

    /// <summary>The busy share since the last reading.</summary>
    private double Cpu()
    {
        var before = _last;
        var now = Times();
        _last = now;
        var busy = now.Busy - before.Busy;
        var all = busy + now.Idle - before.Idle;
        return all == 0 ? 0 : Math.Clamp(busy * 100.0 / all, 0, 100);
    }

    /// <summary>Kernel time includes idle time, so busy is kernel plus user less idle.</summary>
    private static (ulong Idle, ulong Busy) Times()
    {
        GetSystemTimes(out var idle, out var kernel, out var user);
        return (idle, kernel + user - idle);
    }

    /// <summary>
    /// The busiest engine type of the busiest adapter, summed over the processes using it, as Task
    /// Manager shows it. Null where Windows has no GPU counters.
    /// </summary>
    private static double? Gpu()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\CIMV2", GpuQuery);
            using var rows = searcher.Get();
            var engines = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                using (row)
                {
                    // "pid_1234_luid_0x0_0xD1B5_phys_0_eng_0_engtype_3D": adapter and engine type, without the process.
                    var name = row["Name"] as string ?? string.Empty;
                    var luid = name.IndexOf("luid_", StringComparison.OrdinalIgnoreCase);
                    var type = name.IndexOf("engtype_", StringComparison.OrdinalIgnoreCase);
                    if (luid < 0 || type < 0) continue;
                    var key = name[luid..name.IndexOf("_phys", luid, StringComparison.OrdinalIgnoreCase)] + name[type..];
                    engines[key] = engines.GetValueOrDefault(key) + Convert.ToDouble(row["UtilizationPercentage"]);
                }
            }
            return engines.Count == 0 ? null : Math.Min(100, engines.Values.Max());
        }
        catch (Exception e) when (e is ManagementException or COMException or UnauthorizedAccessException or ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
