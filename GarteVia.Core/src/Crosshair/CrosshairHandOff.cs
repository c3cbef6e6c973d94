namespace GarteVia.Core.Crosshair;

/// <summary>Who keeps the crosshair on screen when the window closes.</summary>
public enum CrosshairHandOff
{
    LeaveToWindow,
    LeaveToTray,
    StartCrosshairCopy,
}
