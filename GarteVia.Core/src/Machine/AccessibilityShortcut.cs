namespace GarteVia.Core.Machine;

/// <summary>The keyboard shortcuts that turn on an accessibility feature.</summary>
public enum AccessibilityShortcut
{
    StickyKeys,
    FilterKeys,
    ToggleKeys,
}
