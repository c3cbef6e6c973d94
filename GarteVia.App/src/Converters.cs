/*
 * WPF value converters turn bound view-model values into visibility, brushes, icon names, InfoBar
 * severities and bitmaps for the XAML views. Every ConvertBack here returns Binding.DoNothing, so
 * a two-way binding never writes back to its source. The brush converters build a resource key,
 * look it up in the application resources, and fall back to gray when the key is absent or the
 * resource is not a Brush. The image converter keeps a static per-path cache.
 */
using Wpf.Ui.Controls;
using GarteVia.Presentation;
using GarteVia.Presentation.Services;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GarteVia.App;

/// <summary>
/// Visible when the binding holds an actual value (a non-empty string, a positive number or a
/// non-empty collection); the "invert" parameter flips that.
/// </summary>
public sealed class HasValueToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only int is compared with zero, and a negative int counts as empty; any other non-null
        // type, such as a double, is treated as having a value.
        bool has = value switch { null => false, string s => s.Length > 0, int i => i > 0, System.Collections.ICollection c => c.Count > 0, _ => true };
        // The parameter match is ordinal and case-sensitive, so "Invert" does not flip the result.
        if (parameter is string p && p == "invert") has = !has;
        return has ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Brush for a risk, looked up in the application resources (CtRisk&lt;risk&gt;Fg ...);
/// 'bg' picks the tinted background.</summary>
public sealed class RiskBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null value or a non-Risk value falls back to Safe.
        var risk = value is Core.Tweaks.Risk r ? r : Core.Tweaks.Risk.Safe;
        // The key uses the enum's name. For example, Safe with the parameter "bg" gives
        // "CtRiskSafeBg", and any other parameter gives "CtRiskSafeFg".
        var key = "CtRisk" + risk + (parameter is string s && s == "bg" ? "Bg" : "Fg");
        return Application.Current.TryFindResource(key) as Brush ?? Brushes.Gray;
    }
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>
/// Several statuses share one icon name, and both unlisted statuses and non-status values get
/// "circle".
/// </summary>
public sealed class StatusIconConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is Core.Tweaks.TweakStatusKind s ? s switch
    {
        Core.Tweaks.TweakStatusKind.Applied or Core.Tweaks.TweakStatusKind.AlreadySetByWindows => "circle-check",
        Core.Tweaks.TweakStatusKind.AppliedRestartPending => "rotate-cw",
        Core.Tweaks.TweakStatusKind.NotApplied => "circle-minus",
        Core.Tweaks.TweakStatusKind.NotSupported => "ban",
        Core.Tweaks.TweakStatusKind.ChangedOutsideApp or Core.Tweaks.TweakStatusKind.NeedsAttention or Core.Tweaks.TweakStatusKind.ManagedByPolicy => "triangle-alert",
        Core.Tweaks.TweakStatusKind.Unknown => "circle-x",
        _ => "circle",
    } : "circle";
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Maps BannerKind to the severity of a Wpf.Ui InfoBar.</summary>
public sealed class BannerSeverityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is BannerKind b ? b switch
    {
        BannerKind.Warning => InfoBarSeverity.Warning,
        BannerKind.Error => InfoBarSeverity.Error,
        _ => InfoBarSeverity.Informational,
    } : InfoBarSeverity.Informational;
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Impact bar segment: the segment given as parameter lights up once the impact reaches it, colored by intensity.</summary>
public sealed class ImpactBarConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        int impact = value is int i ? i : 0;
        // A missing or non-numeric parameter is treated as segment 1.
        int segment = int.TryParse(parameter as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) ? p : 1;
        // The colour depends on the overall impact, not on the segment's position. For example,
        // impact 2 lights segments 1 and 2 with CtWarningText, and segment 3 stays CtImpactOff.
        var key = impact < segment ? "CtImpactOff" : impact >= 3 ? "CtDangerText" : impact == 2 ? "CtWarningText" : "CtSuccessText";
        return Application.Current.TryFindResource(key) as Brush ?? Brushes.Gray;
    }
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>
/// Loads an embedded image through WallpaperFiles, memoized per path so that several bindings
/// to the same image share one frozen bitmap.
/// </summary>
public sealed class EmbeddedImageConverter : IValueConverter
{
    /// <summary>
    /// Entries are shared by all converter instances and stay for the life of the process.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage> Cache = new(StringComparer.Ordinal);

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null, non-string or empty path returns null before the cache is checked.
        if (value is not string path || path.Length == 0) return null;
        if (Cache.TryGetValue(path, out var cached)) return cached;

        var bytes = WallpaperFiles.Embedded(path);
        // A failed lookup is not cached, so the next conversion of that path tries again.
        if (bytes is null) return null;
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the bitmap does not need the stream
        // afterwards.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(bytes);
        image.EndInit();
        // Freezing makes the bitmap read-only, which lets the one cached instance be handed to
        // every binding that asks for this path.
        image.Freeze();
        Cache[path] = image;
        return image;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}
