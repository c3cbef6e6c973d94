namespace GarteVia.Core.Crosshair;

/// <summary>Which buttons count as aiming, as a set.</summary>
[Flags]
public enum CrosshairAimButtons
{
    None = 0,
    Mouse = 1,
    Controller = 2,
    Both = Mouse | Controller,
}
