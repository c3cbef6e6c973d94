using GarteVia.Core.Localization;
using GarteVia.Core.Resources;

namespace GarteVia.Presentation.Pages;

/// <summary>Localizes the catalogued guide/tool text at the point of display (English stays the
/// translation key).</summary>
internal static class ResourceTexts
{
    /// <summary>
    /// Returns a translated copy; the catalogued English item stays as the translation key.
    /// </summary>
    public static GuideItem Translated(GuideItem guide) => guide with
    {
        Title = Loc.T(guide.Title),
        Summary = Loc.T(guide.Summary),
        Steps = [.. guide.Steps.Select(s => Loc.T(s))],
        Caution = guide.Caution is null ? null : Loc.T(guide.Caution),
    };

    public static ShortcutItem Translated(ShortcutItem shortcut) => shortcut with
    {
        Name = Loc.T(shortcut.Name),
        Description = Loc.T(shortcut.Description),
    };
}
