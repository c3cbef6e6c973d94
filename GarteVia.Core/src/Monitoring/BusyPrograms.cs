using System.Collections.Generic;
using System.Linq;
using GarteVia.Core.Localization;

namespace GarteVia.Core.Monitoring;

/// <summary>
/// Turns raw per-process readings into a small ranked list of the programs actually working the computer (a CPU, memory and disk-transfer total per program, summing every running copy of it), and formats the numbers for display. Pure logic over readings, so edge cases (two cores saturated show as two cores, not 100%; disk rates computed between samples) can be tested directly.
/// </summary>
public static class BusyPrograms
{
    /// <summary>System bookkeeping entries that aren't programs anyone would act on.</summary>
    static readonly HashSet<string> NotPrograms = new(StringComparer.OrdinalIgnoreCase)
    {
        "Idle", "System Idle Process", "_Total",
    };

    /// <summary>
    /// Per-program figures computed between two readings of the same process set a known time apart: CPU as a share of the whole machine (so one fully busy core of eight reads 12.5%, summed across every running copy) and disk bytes per second; memory as the sum across the copies right now. A process id reused by a different program counts as new.
    /// </summary>
    public static IReadOnlyList<BusyProgram> Between(
        IReadOnlyList<ProcessReading> before, IReadOnlyList<ProcessReading> after, TimeSpan elapsed, int cores)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        // A zero or negative elapsed time is floored at one millisecond so the rate and share
        // divisions never divide by zero or flip sign.
        double seconds = Math.Max(elapsed.TotalSeconds, 0.001);
        // Capacity is CPU-seconds the whole machine could give; with 8 cores over 2 s that is 16,
        // so 2 busy seconds read 12.5%.
        double capacity = seconds * Math.Max(1, cores);
        // Only the first reading per id is kept, so a duplicate id in the earlier set cannot make
        // the dictionary throw.
        var earlier = before.Where(r => r.Id != 0).GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First());

        var programs = new List<BusyProgram>();
        programs.AddRange(after.Where(r => r.Id != 0 && !NotPrograms.Contains(r.Name))
            .GroupBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                double cpuSeconds = 0;
                double ioBytes = 0;
                foreach (var r in g)
                {
                    // An earlier reading counts only if the name still matches; a reused id under
                    // another program is treated as new.
                    var prior = earlier.TryGetValue(r.Id, out var found) && string.Equals(found.Name, r.Name, StringComparison.OrdinalIgnoreCase) ? found : null;
                    // A copy with no earlier reading contributes its whole CPU time; a drop in the
                    // counter is floored at zero rather than going negative.
                    cpuSeconds += Math.Max(0, (r.Cpu - (prior?.Cpu ?? TimeSpan.Zero)).TotalSeconds);
                    // Disk bytes count only with a matching earlier reading and a counter that did
                    // not shrink, so new or restarted copies add nothing.
                    ioBytes += prior is { } p && r.IoBytes >= p.IoBytes ? r.IoBytes - p.IoBytes : 0;
                }

                string exe = g.Key;
                // Takes the first non-empty description among the copies, falling back to the exe
                // name when none has one.
                string raw = g.FirstOrDefault(r => r.Description is { Length: > 0 })?.Description ?? g.First().Description ?? "";
                string display = raw.Length > 0 ? raw.Trim() : exe;
                string? path = g.FirstOrDefault(r => r.Path != null)?.Path;
                // Capped at 100 because timing jitter can push the summed CPU time past the
                // capacity.
                double cpuPercent = Math.Min(100, cpuSeconds / capacity * 100);
                ulong memory = g.Aggregate(0ul, (a, r) => a + r.MemoryBytes);
                double ioPerSecond = ioBytes / seconds;
                var ids = new List<int>();
                ids.AddRange(g.Select(r => r.Id));
                return new BusyProgram(exe, display, path, cpuPercent, memory, ioPerSecond, ids);
            }));
        return programs;
    }

    /// <summary>The busiest <paramref name="count"/> by the chosen resource.</summary>
    public static IReadOnlyList<BusyProgram> Top(IReadOnlyList<BusyProgram> programs, BusySort sort, int count)
    {
        ArgumentNullException.ThrowIfNull(programs);
        Func<BusyProgram, double> key = sort switch
        {
            BusySort.Memory => p => p.MemoryBytes,
            BusySort.Io => p => p.IoBytesPerSecond,
            _ => p => p.CpuPercent,
        };
        var result = new List<BusyProgram>();
        // Ties on the chosen figure are broken by display name so the order stays stable between
        // refreshes.
        result.AddRange(programs.OrderByDescending(key).ThenBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase).Take(count));
        return result;
    }

    /// <summary>Memory as a short human string (MB or GB).</summary>
    public static string MemoryText(ulong bytes) => bytes < 1024UL * 1024 * 1024
        ? Loc.T($"{bytes / (1024.0 * 1024.0):0} MB")
        : Loc.T($"{bytes / (1024.0 * 1024.0 * 1024.0):0.0} GB");

    /// <summary>A throughput rate as a short human string (KB/s or MB/s).</summary>
    public static string RateText(double bytesPerSecond) => !(bytesPerSecond >= 1024.0 * 1024)
        ? Loc.T($"{bytesPerSecond / 1024.0:0} KB/s")
        : Loc.T($"{bytesPerSecond / (1024.0 * 1024.0):0.0} MB/s");
}
