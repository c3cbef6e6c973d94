namespace GarteVia.Presentation;

/// <summary>Where a palette entry leads — a page, a tweak, a tab, a setting or a tool.</summary>
public enum PaletteKind
{
    /// <summary>
    /// Tweak is zero, so a default PaletteKind reads as a tweak entry.
    /// </summary>
    Tweak = 0,
    Page = 1,
    Tab = 2,
    Setting = 3,
    Tool = 4,
    NotIncluded = 5
}
