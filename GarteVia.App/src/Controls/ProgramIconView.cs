using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GarteVia.App.Services;
using GarteVia.Presentation;

namespace GarteVia.App.Controls;

// A rounded-square frame showing an executable's own icon (or a window-glyph fallback with no source),
// loaded asynchronously. The smallest extracted size covering the display size at the monitor's scale is
// requested and drawn with high-quality scaling.
public sealed class ProgramIconView : Border
{
    // Requested extraction sizes up to 256px: display size × screen scale picks the first that fits.
    private static readonly int[] Sizes = [16, 20, 24, 32, 40, 48, 64, 96, 128, 256];

    public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(nameof(Source), typeof(string),
        typeof(ProgramIconView), new PropertyMetadata(null, (d, _) => ((ProgramIconView)d).Reload()));

    public static readonly DependencyProperty IconSizeProperty = DependencyProperty.Register(nameof(IconSize), typeof(double),
        typeof(ProgramIconView), new PropertyMetadata(22.0, (d, _) => ((ProgramIconView)d).Resize()));

    private readonly Image _image = new() { Stretch = Stretch.Uniform };
    private readonly LucideIcon _placeholder = new() { Icon = "app-window", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private int _generation;

    public ProgramIconView()
    {
        CornerRadius = new CornerRadius(8);
        BorderThickness = new Thickness(1);
        SnapsToDevicePixels = true;
        // The neutral chip background and card border from the theme resources.
        SetResourceReference(BackgroundProperty, "CtChipIconBg");
        SetResourceReference(BorderBrushProperty, "CtCardBorder");
        _placeholder.SetResourceReference(LucideIcon.ForegroundProperty, "CtTextTertiary");

        RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);

        var grid = new Grid();
        grid.Children.Add(_placeholder);
        grid.Children.Add(_image);
        Child = grid;
        Focusable = false;

        Resize();
        // Reload on Loaded because GetDpi needs the element in a visual tree to report the
        // monitor's real scale.
        Loaded += (_, _) => Reload();
    }

    public string? Source { get => (string?)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
    public double IconSize { get => (double)GetValue(IconSizeProperty); set => SetValue(IconSizeProperty, value); }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // The scale determines the requested pixel size, so moving to a monitor with a different
        // scale asks for a new size.
        Reload();
    }

    private void Resize()
    {
        // The frame is 10 larger than the icon, leaving 5 on each side inside the border.
        Width = Height = IconSize + 10;
        _image.Width = _image.Height = IconSize;
        _placeholder.Size = Math.Round(IconSize * 0.75); // the fallback glyph at three quarters of the icon size
    }

    private void Reload()
    {
        // Every call bumps the counter, including the empty-Source path, so an older pending
        // extraction finishing later is dropped by Show.
        var generation = ++_generation; // a slow extraction must not overwrite a later Source
        if (Source is not { Length: > 0 } path)
        {
            Show(null, generation);
            return;
        }

        // Example: IconSize 22 at 150% scale gives ceil(33) = 33 pixels, so the 40px size is
        // requested; anything above 256 falls back to 256.
        var pixels = (int)Math.Ceiling(IconSize * VisualTreeHelper.GetDpi(this).DpiScaleX); // crisp at any monitor scale
        var task = ProgramIcons.GetAsync(path, Sizes.FirstOrDefault(s => s >= pixels, 256));
        // A task that is already completed is shown immediately rather than after a posted
        // continuation, avoiding a one-frame glyph flash.
        if (task.IsCompleted)
        {
            Show(task.IsCompletedSuccessfully ? task.Result : null, generation); // warm cache: icon same layout pass
            return;
        }

        Show(null, generation); // glyph until the icon lands
        // The continuation is posted to the UI synchronization context because Show touches
        // elements; a faulted or cancelled task shows the glyph.
        task.ContinueWith(t => Show(t.IsCompletedSuccessfully ? t.Result : null, generation),
            CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void Show(ImageSource? icon, int generation)
    {
        if (generation != _generation) return;
        _image.Source = icon;
        _placeholder.Visibility = icon is null ? Visibility.Visible : Visibility.Collapsed;
    }
}
