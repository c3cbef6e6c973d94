/*
 * Registers three attached string properties (leading icon, trailing icon and placeholder) with
 * static get/set accessors, so XAML can put them on any DependencyObject. Both icon properties are
 * flagged AffectsMeasure, so changing either one invalidates the element's measure. The
 * placeholder has no options and no callback, so setting it triggers nothing by itself.
 */
using System.Windows;

namespace GarteVia.App.Controls;

/// <summary>Attached paintable properties for native WPF controls carrying glyphs without nesting a panel per control.</summary>
public static class Ct
{
    /// <summary>Leading icon path.</summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.RegisterAttached("Icon", typeof(string), typeof(Ct),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>Trailing icon path.</summary>
    public static readonly DependencyProperty TrailingIconProperty =
        DependencyProperty.RegisterAttached("TrailingIcon", typeof(string), typeof(Ct),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>Empty-state hint.</summary>
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.RegisterAttached("Placeholder", typeof(string), typeof(Ct),
            new FrameworkPropertyMetadata(propertyChangedCallback: null));

    /// <summary>
    /// Returns null when the icon was never set, because the registered default is null.
    /// </summary>
    public static string? GetIcon(DependencyObject element) => (string?)element.GetValue(IconProperty);
    public static void SetIcon(DependencyObject element, string value) => element.SetValue(IconProperty, value);

    public static string? GetTrailingIcon(DependencyObject element) => (string?)element.GetValue(TrailingIconProperty);
    public static void SetTrailingIcon(DependencyObject element, string value) => element.SetValue(TrailingIconProperty, value);

    /// <summary>
    /// Like the icon getters, this yields null until a placeholder is set on the element.
    /// </summary>
    public static string? GetPlaceholder(DependencyObject element) => (string?)element.GetValue(PlaceholderProperty);
    public static void SetPlaceholder(DependencyObject element, string value) => element.SetValue(PlaceholderProperty, value);
}
