namespace GarteVia.Core.Crosshair;

/// <summary>One drawn shape of a crosshair, in pixels relative to its centre.</summary>
public sealed record CrosshairShape(CrosshairPart Part, bool IsOutline, int X, int Y, int Width, int Height, int Stroke = 0, bool Round = false)
{
    public uint Rgb { get; init; }
    public double Alpha { get; init; } = 1;
    public int Layer { get; init; }
}
