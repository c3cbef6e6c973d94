namespace GarteVia.Presentation.Services;

/// <summary>The tray's hand-off from the crosshair to the main window.</summary>
public interface ICrosshairTrayLink
{
    /// <summary>
    /// Called from the tray to pass the crosshair to the main window.
    /// </summary>
    void HandOff();
}
