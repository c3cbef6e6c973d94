namespace GarteVia.Presentation.Pages;

/// <summary>Which tab of the crosshairs page is showing.</summary>
public enum CrosshairTab
{
    /// <summary>
    /// Crosshairs is zero, so the page opens on the library tab by default.
    /// </summary>
    Crosshairs = 0,
    Designer = 1,
    Keys = 2,
    Settings = 3
}
