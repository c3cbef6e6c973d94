namespace GarteVia.Presentation.Services;

/// <summary>
/// The shortcuts a measure can be bound to. Kept apart from the page so the
/// harness can prove the choices and the default without a window.
/// </summary>
public static class MeasureShortcuts
{
    /// <summary>
    /// Default is listed first, so the choices always include it and it leads the list.
    /// </summary>
    public const string Default = "Ctrl+Shift+F10";

    public static IReadOnlyList<string> All { get; } = [Default, "Ctrl+Alt+R", "Ctrl+Alt+M"];
}
