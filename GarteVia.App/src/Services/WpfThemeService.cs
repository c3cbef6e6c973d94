/*
 * Applies a light, dark or system theme to the running WPF app through the UI library's theme
 * managers, then adjusts app-level resources to match. It swaps the merged brand dictionary and
 * adds or removes the light-only accent-button brushes. Apply resolves the theme to a single dark
 * flag first, and every later step uses that flag. The animation choice is passed to a shared
 * static setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Appearance;
using GarteVia.Core.Localization;
using GarteVia.Presentation.Services;

namespace GarteVia.App.Services;

public sealed class WpfThemeService : IThemeService
{
    /// <summary>
    /// No window backdrop effect is requested for any theme.
    /// </summary>
    public static Wpf.Ui.Controls.WindowBackdropType Backdrop => Wpf.Ui.Controls.WindowBackdropType.None;

    public void ApplyAnimations(AppAnimations animations) => Controls.Motion.Choice = animations;

    private static readonly Color SystemAccent = Color.FromRgb(139, 92, 246);

    public void Apply(AppTheme theme)
    {
        // Light is the only light choice. System follows the OS and counts any reading other than
        // Light as dark. Every other value, Dark included, is dark.
        bool dark = theme switch
        {
            AppTheme.Light => false,
            AppTheme.System => Wpf.Ui.Appearance.ApplicationThemeManager.GetSystemTheme() is not Wpf.Ui.Appearance.SystemTheme.Light,
            _ => true,
        };
        ApplicationThemeManager.Apply(dark ? ApplicationTheme.Dark : ApplicationTheme.Light, Backdrop, false);
        if (dark)
        {
            // In dark mode the accent and three lighter variants are given explicitly, starting
            // with the shared purple constant.
            ApplicationAccentColorManager.Apply(
                SystemAccent,
                Color.FromRgb(167, 139, 250),
                Color.FromRgb(183, 156, 255),
                Color.FromRgb(212, 198, 255));
        }
        else
        {
            // In light mode one base color is passed, and the library derives its variants for the
            // light theme.
            ApplicationAccentColorManager.Apply(
                Color.FromRgb(124, 58, 237),
                ApplicationTheme.Light,
                false,
                false);
        }
        SwapBrand(dark);
        PrimaryButtons(dark);
    }

    // Light-only overrides for the accent button; in dark they are removed so the library's own values show.
    private static readonly (string Key, Color Value)[] LightPrimaryButton =
    [
        ("AccentButtonBackground", Color.FromRgb(0x6D, 0x28, 0xD9)),
        ("AccentButtonBackgroundPointerOver", Color.FromRgb(0x5B, 0x21, 0xB6)),
        ("AccentButtonBackgroundPressed", Color.FromRgb(0x4C, 0x1D, 0x95)),
        ("AccentButtonForeground", Colors.White),
        ("AccentButtonForegroundPointerOver", Colors.White),
        ("AccentButtonForegroundPressed", Color.FromArgb(0xE6, 0xFF, 0xFF, 0xFF)),
    ];

    private static void PrimaryButtons(bool dark)
    {
        var app = Application.Current.Resources;
        foreach (var (key, value) in LightPrimaryButton)
        {
            if (dark)
            {
                // Removing an absent key does nothing, so applying dark twice in a row gives the
                // same result.
                app.Remove(key);
                continue;
            }
            var brush = new SolidColorBrush(value);
            // A frozen brush cannot be changed and can be shared by all controls without change
            // tracking.
            brush.Freeze();
            app[key] = brush;
        }
    }

    // Replaces the merged Brand dictionary with the one for the theme, or adds it when none is merged yet.
    private static void SwapBrand(bool dark)
    {
        var merged = Application.Current.Resources.MergedDictionaries;
        // The current brand dictionary is found by a source path containing "Themes/Brand.";
        // dictionaries without a Source are skipped.
        var before = merged.FirstOrDefault(d => d.Source?.OriginalString.Contains("Themes/Brand.", StringComparison.Ordinal) == true);
        var after = new ResourceDictionary { Source = new Uri("pack://application:,,,/GarteVia;component/Themes/Brand." + (dark ? "Dark" : "Light") + ".xaml") };
        if (before == null)
        {
            merged.Add(after);
            return;
        }
        // Replacing the dictionary at the same index keeps its place among the merged
        // dictionaries, and that place sets its lookup precedence against the others.
        merged[merged.IndexOf(before)] = after;
    }
}
