namespace GarteVia.Presentation.Pages;

/// <summary>One numbered troubleshooting tip on the crosshair page.</summary>
public sealed record CrosshairTip(string Number, string Title, string Detail);
