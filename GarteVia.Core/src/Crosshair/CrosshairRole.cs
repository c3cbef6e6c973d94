namespace GarteVia.Core.Crosshair;

/// <summary>The part a layer plays in a simple crosshair.</summary>
public enum CrosshairRole
{
    /// <summary>No part of its own: a layer added beside the simple ones.</summary>
    Auto,
    CentreDot,
    Circle,
    /// <summary>The four lines stay together, top first and bottom last, so a range test covers them.</summary>
    TopLine,
    RightLine,
    LeftLine,
    BottomLine,
}
