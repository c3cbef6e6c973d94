namespace GarteVia.Core.Crosshair;

/// <summary>The part a layer plays in a simple crosshair.</summary>
public enum CrosshairRole
{
    CentreDot,
    Circle,
    TopLine,
    RightLine,
    BottomLine,
    LeftLine,
}
