namespace GarteVia.Core.Crosshair;

/// <summary>Which buttons count as aiming.</summary>
public enum CrosshairAimButtons
{
    None,
    Mouse,
    Controller,
    Both,
}
