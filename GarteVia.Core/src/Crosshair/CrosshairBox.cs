namespace GarteVia.Core.Crosshair;

/// <summary>A rectangle in whole pixels, relative to the crosshair's centre.</summary>
public readonly record struct CrosshairBox(int X, int Y, int Width, int Height);
