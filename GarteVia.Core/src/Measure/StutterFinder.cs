using GarteVia.Core.Monitoring;

namespace GarteVia.Core.Measure;

/// <summary>
/// Lines up the measured frame pacing with per-process CPU &amp; disk activity to name what
/// probably caused a stutter. A hint, never a conclusion — correlation by time, nothing more.
/// </summary>
public static class StutterFinder
{
    /// <summary>A likely cause explains only stutters near it.</summary>
    public static readonly TimeSpan Before = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// A stutter shows up to 1.25 s after its cause began, and at most 250 ms before.
    /// </summary>
    public static readonly TimeSpan After = TimeSpan.FromMilliseconds(1250);

    /// <summary>Below this CPU percent a process never counts as spiking.</summary>
    public const double CpuSpikeMin = 3;
    /// <summary>≈ 4 MiB/s of disk I/O counts as "doing something".</summary>
    public const double IoSpikeMin = 4.194304e6;

    static readonly HashSet<string> NotSuspects = new(StringComparer.OrdinalIgnoreCase)
    {
        "Idle", "System Idle Process", "_Total", "dwm", "csrss", "Registry", "Secure System",
        "Memory Compression", "GarteVia",
    };

    /// <summary>Share of the stutters a suspect must be near — if it explains fewer, no hypothesis is built on it.</summary>
    public const double MinShare = 0.40;

    /// <summary>
    /// At most <paramref name="max"/> — past a few, the hint stops being one and becomes a list.
    /// Fewer than two slices, or fewer than two stutters within them ⇒ <c>null</c>.
    /// </summary>
    public static IReadOnlyList<StutterSuspect>? Suspects(
        IReadOnlyList<TimeSpan> stutters, IReadOnlyList<UsageSlice> slices,
        IReadOnlyCollection<string> ignore, int max = 3)
    {
        ArgumentNullException.ThrowIfNull(stutters); ArgumentNullException.ThrowIfNull(slices);
        ArgumentNullException.ThrowIfNull(ignore);
        if (slices.Count < 2) return null;        // "more often than N" from a single slice is an observation, not a correlation

        // Only stutters inside the sampled span count — "chance" is measured over that span,
        // and a stutter outside it has nothing to be near.
        var first = slices.Min(s => s.From); var last = slices.Max(s => s.To);
        var stuts = stutters.Where(t => t >= first && t <= last).ToList();
        if (stuts.Count < 2) return null;

        var candidates = slices.SelectMany(s => s.Programs).Select(p => p.Name).Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(n => !NotSuspects.Contains(n) && !ignore.Contains(n)
                        && !n.StartsWith("PresentMon", StringComparison.OrdinalIgnoreCase));

        // A line *relative to the rest*, with a 3%/4 MiB/s floor against noise — not an
        // absolute "is doing something" threshold: that one flags everything, always (Discord
        // lives in the HWiNFO view, OBS's browser source doesn't go below a few %), so the
        // ones that matter didn't show.
        const double CpuFactor = 2, IoFactor = 3;      // enough above the line to read as work done

        var found = new List<StutterSuspect>();
        foreach (var name in candidates)
        {
            // One entry per slice, in slice order, with null where the name didn't appear; the
            // spike filter indexes this list by slice position.
            var use = slices.Select(s => s.Programs.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))).ToList();
            // The floor keeps an idle run from putting the line at its own level.
            var cpuLine = Math.Max(CpuSpikeMin, Median(use.Select(p => p?.CpuPercent ?? 0)) * CpuFactor + 1);
            var ioLine = Math.Max(IoSpikeMin, Median(use.Select(p => p?.IoBytesPerSecond ?? 0)) * IoFactor);

            // A slice without this name is never a spike, even though the median counted it as
            // zero.
            var spikes = slices.Where((_, i) => use[i] is { } p && (p.CpuPercent >= cpuLine || p.IoBytesPerSecond >= ioLine)).ToList();
            if (spikes.Count == 0) continue;

            // A stutter counts once, not once per slice of it.
            var hit = stuts.Where(t => spikes.Any(s => Near(s, t))).ToList();
            var ratio = (double)hit.Count / stuts.Count;
            if (hit.Count < 2) continue;                   // a single stutter near a spike is no pattern
            if (ratio < MinShare) continue;                // only a few of them — it doesn't explain why there are so many of them
            // A name that spikes most of the time is near most stutters anyway; its hit share must
            // be at least twice the share of the trace it covers. E.g. spikes covering 30% of the
            // trace need 60% of stutters.
            if (ratio < Chance(spikes, first, last) * 2) continue;   // no better than chance — see Chance

            // Only slices near a hit stutter feed the peaks and the display name, so spikes far
            // from any stutter don't inflate them.
            var spiking = spikes.Where(s => hit.Any(t => Near(s, t)))
                                .Select(s => s.Programs.First(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))).ToList();
            found.Add(new StutterSuspect(name, spiking[0].DisplayName, hit.Count, stuts.Count,
                                         spiking.Max(p => p.CpuPercent), spiking.Max(p => p.IoBytesPerSecond)));
        }

        // Ranked by stutters explained, then by peak CPU to break ties.
        return [.. found.OrderByDescending(s => s.Stutters).ThenByDescending(s => s.PeakCpuPercent).Take(max)];
    }

    /// <summary>Of the times the trace was there, what share see a spike this name had near them.</summary>
    static double Chance(IReadOnlyList<UsageSlice> spikes, TimeSpan first, TimeSpan last)
    {
        var step = TimeSpan.FromMilliseconds(100);
        int total = 0, within = 0;
        // The sampling grid steps 100 ms and includes both ends, so a span of 0 ms still yields
        // one point and total is never zero here.
        for (var t = first; t <= last; t += step)
        {
            total++;
            // Same window as Near, read from the stutter's side: a point counts if a stutter there
            // would fall near some spike.
            if (spikes.Any(s => s.From < t + Before && s.To > t - After)) within++;
        }
        return total == 0 ? 0 : (double)within / total;
    }

    static double Median(IEnumerable<double> values)
    {
        var list = values.Order().ToList();
        // Upper median for even counts; 0 for no values keeps the floors in charge.
        return list.Count == 0 ? 0 : list[list.Count / 2];
    }

    internal static bool Near(UsageSlice s, TimeSpan t) => s.From < t + Before && s.To > t - After;
}
