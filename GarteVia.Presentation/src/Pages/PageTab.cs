using GarteVia.Core.Localization;

namespace GarteVia.Presentation.Pages;

/// <summary>One navigation page. The English header is also the translation key.</summary>
public sealed record PageTab(string Header, string Icon = "circle")
{
    /// <summary>
    /// Header stays English so Key is stable; only Title follows the user's language.
    /// </summary>
    public string Title => Loc.T(Header);

    public string Key => Header.ToLowerInvariant();
}
