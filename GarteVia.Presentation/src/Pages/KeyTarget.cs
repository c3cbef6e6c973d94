namespace GarteVia.Presentation.Pages;

/// <summary>Which crosshair hotkey a key or pad capture sets.</summary>
public enum KeyTarget
{
    ShowHide,
    Next,
    Shortcut,
}
