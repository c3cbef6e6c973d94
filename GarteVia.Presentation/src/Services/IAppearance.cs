namespace GarteVia.Presentation.Services;

/// <summary>How window animations are presented. Follow the OS or force it either way.</summary>
public enum AppAnimations
{
    /// <summary>
    /// LikeWindows is zero, so the default follows the OS setting.
    /// </summary>
    LikeWindows = 0,
    On = 1,
    Off = 2
}

/// <summary>How the window picks dark or light. Follow the OS or force either way.</summary>
public enum AppTheme
{
    /// <summary>
    /// Dark is zero, so the default theme is Dark, not System, unlike AppAnimations whose default
    /// follows the OS.
    /// </summary>
    Dark = 0,
    Light = 1,
    System = 2
}
