namespace GarteVia.Core.Crosshair;

/// <summary>One drawn shape of a crosshair, in pixels relative to its centre.</summary>
public sealed record CrosshairShape(CrosshairPart Part, bool IsOutline, int X, int Y, int Width, int Height, int Stroke = 0, bool Round = false)
{
    public uint Rgb { get; init; }
    public double Alpha { get; init; } = 1;
    public int Layer { get; init; }

    /// <summary>For a picture: its id, the size it is drawn at before turning, and the turn in degrees.</summary>
    public string? Image { get; init; }
    public int ImageWidth { get; init; }
    public int ImageHeight { get; init; }
    public int Rotation { get; init; }
}
