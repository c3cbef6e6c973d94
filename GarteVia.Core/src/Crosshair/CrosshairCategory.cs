namespace GarteVia.Core.Crosshair;

/// <summary>The shapes a crosshair is filed under.</summary>
[Flags]
public enum CrosshairCategory
{
    None = 0,
    Cross = 1,
    TShape = 2,
    Dot = 4,
    Circle = 8,
    Shape = 16,
    Image = 32,
}
