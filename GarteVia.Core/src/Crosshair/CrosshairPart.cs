namespace GarteVia.Core.Crosshair;

/// <summary>What one drawn shape is.</summary>
public enum CrosshairPart
{
    Line,
    Dot,
    Circle,
    Image,
}
