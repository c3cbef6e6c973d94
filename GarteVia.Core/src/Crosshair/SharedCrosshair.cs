namespace GarteVia.Core.Crosshair;

/// <summary>A crosshair as it travels between people: its name and how it's drawn.</summary>
/// <param name="Name">The name as chosen, capped at 40 letters.</param>
/// <param name="Design">How it's drawn, every setting present.</param>
public sealed record SharedCrosshair(string Name, CrosshairDesign Design);
