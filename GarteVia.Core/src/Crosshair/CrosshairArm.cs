namespace GarteVia.Core.Crosshair;

/// <summary>One arm of a cross.</summary>
public enum CrosshairArm
{
    Top,
    Right,
    Bottom,
    Left,
}
