/*
 * Picks a font for the chosen language and writes it into a resource dictionary under two keys, so
 * both the app's own font key and the theme's content font follow the language.
 */
using System;
using System.Windows;
using System.Windows.Media;
using GarteVia.Core.Localization;

namespace GarteVia.App.Localization;

public static class LanguageFonts
{
    /// <summary>
    /// A fallback chain: the font embedded in the app's Fonts folder comes first, then system fonts
    /// supply glyphs it lacks.
    /// </summary>
    public static FontFamily AllLanguages { get; } =
        new FontFamily(new Uri("pack://application:,,,/GarteVia;component/Assets/Fonts/"), "./#Poppins, Segoe UI, Microsoft YaHei UI");

    public static void Apply(ResourceDictionary resources, AppLanguage language)
    {
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(language);
        var font = language.Code switch
        {
            "ru" => new FontFamily("Segoe UI"),
            "zh-Hans" => new FontFamily("Microsoft YaHei UI, Segoe UI"),
            _ => null,
        };
        // Other languages leave the dictionary untouched, so a font set by an earlier call stays
        // in place.
        if (font is not null)
        {
            resources["CtFont"] = font;
            resources["ContentControlThemeFontFamily"] = font;
        }
    }
}
