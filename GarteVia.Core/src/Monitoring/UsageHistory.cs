namespace GarteVia.Core.Monitoring;

/// <summary>The last N usage readings, oldest first, kept in memory so a graph has shape. Percentages are clamped to 0–100, and a missing GPU reading stays null.</summary>
public sealed class UsageHistory
{
    readonly Queue<UsageSample> _samples;

    public UsageHistory(int capacity = 60)
    {
        Capacity = capacity;
        _samples = new Queue<UsageSample>();
    }

    /// <summary>How many readings are kept.</summary>
    public int Capacity { get; }

    /// <summary>The readings, oldest first.</summary>
    public IReadOnlyList<UsageSample> Samples => [.. _samples];

    /// <summary>Keeps a reading, clamped; the oldest falls off once full.</summary>
    public void Add(UsageSample sample)
    {
        ArgumentNullException.ThrowIfNull(sample);
        // NaN becomes 0 and out-of-range values are pinned to 0–100; a null GPU reading is kept
        // null rather than shown as zero.
        _samples.Enqueue(sample with { CpuPercent = Clamp(sample.CpuPercent), GpuPercent = sample.GpuPercent is { } g ? Clamp(g) : null, RamPercent = Clamp(sample.RamPercent) });
        // A loop, not a single dequeue, so the count always ends at or below Capacity; with a
        // capacity of zero or less nothing is kept.
        while (_samples.Count > Capacity)
        {
            _samples.Dequeue();
        }
    }

    /// <summary>Forgets everything.</summary>
    public void Clear() => _samples.Clear();

    static double Clamp(double v) => double.IsNaN(v) ? 0 : Math.Clamp(v, 0, 100);
}
