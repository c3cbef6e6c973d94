namespace GarteVia.Presentation.Charts;

/// <summary>Axis scales for the charts.</summary>
public static class ChartScaler
{
    /// <summary>
    /// Round gridline values from 0 up to the first one at or above max, about count steps apart,
    /// each step 1, 2 or 5 times a power of ten: max 143 with 4 steps gives 0, 50, 100, 150.
    /// </summary>
    public static IReadOnlyList<double> NiceTicks(double max, int count)
    {
        var raw = max > 0 ? max / count : 1;
        var power = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        var step = (raw / power) switch { <= 1 => 1, <= 2 => 2, <= 5 => 5, _ => 10 } * power;
        var steps = Math.Max(1, (int)Math.Ceiling(max / step));
        return [.. Enumerable.Range(0, steps + 1).Select(i => i * step)];
    }
}
