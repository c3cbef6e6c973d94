namespace GarteVia.Core.Crosshair;

/// <summary>What one layer of a crosshair draws.</summary>
public enum CrosshairLayerKind
{
    Line,
    Dot,
    Circle,
    Rectangle,
    Chevron,
    Image,
    Text,
    Polygon,
}
