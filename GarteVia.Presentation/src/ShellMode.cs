namespace GarteVia.Presentation;

/// <summary>How the window is laid out.</summary>
public enum ShellMode
{
    /// <summary>
    /// Main is zero, so an unset mode lays the window out normally.
    /// </summary>
    Main = 0,
    Onboarding = 1,
    SafeModeRestore = 2
}
