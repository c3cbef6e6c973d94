/*
 * Draws a rounded base fill with a gradient band on top, and animates the band's relative offset
 * from -1 to 1 so a soft highlight crosses the shape from left to right on repeat. Two private
 * color properties follow theme resources and push their values into the brushes that OnRender
 * draws, so theme changes show without OnRender running again. SkeletonList builds rows of these
 * placeholders: an optional square icon, a title bar, and a shorter, fainter subtitle bar. It
 * rebuilds them whenever Rows or ShowIcon changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using GarteVia.Presentation;

namespace GarteVia.App.Controls;

// A rounded placeholder whose highlight sweeps through its span while its real content loads.
// The sweep runs only while the element is visible and motion is enabled; otherwise it holds still.
public class Skeleton : FrameworkElement
{
    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(nameof(CornerRadius),
        typeof(double), typeof(Skeleton), new FrameworkPropertyMetadata(6.0, FrameworkPropertyMetadataOptions.AffectsRender));

    // Theme colors, bound by resource reference in the constructor.
    private static readonly DependencyProperty BaseColorProperty = DependencyProperty.Register("BaseColor",
        typeof(Color), typeof(Skeleton), new PropertyMetadata(Color.FromRgb(26, 26, 40), OnColorChanged));
    private static readonly DependencyProperty ShineColorProperty = DependencyProperty.Register("ShineColor",
        typeof(Color), typeof(Skeleton), new PropertyMetadata(Color.FromRgb(43, 43, 63), OnColorChanged));

    /// <summary>
    /// The band is transparent at 0.3 and 0.7 of the width and full shine at 0.5; with the shift at
    /// -1 the whole band sits one width to the left, off the shape.
    /// </summary>
    private readonly LinearGradientBrush _sweep;
    private readonly GradientStop _left = new(Colors.Transparent, 0.3);
    private readonly GradientStop _shine = new(Colors.Transparent, 0.5);
    private readonly GradientStop _right = new(Colors.Transparent, 0.7);
    private readonly SolidColorBrush _fill = new(Colors.Transparent);
    /// <summary>
    /// Starts at -1, so a still skeleton shows only the base fill.
    /// </summary>
    private readonly TranslateTransform _shift = new(-1, 0);

    public Skeleton()
    {
        var stops = new GradientStopCollection();
        stops.Add(_left);
        stops.Add(_shine);
        stops.Add(_right);
        // A horizontal gradient in relative coordinates; shifting its relative transform sweeps the highlight.
        _sweep = new LinearGradientBrush(stops, new Point(0, 0.5), new Point(1, 0.5))
        {
            RelativeTransform = _shift
        };

        SetResourceReference(BaseColorProperty, "CtSkeletonBaseColor");
        SetResourceReference(ShineColorProperty, "CtSkeletonShineColor");
        // Pushes the colors in now, because the brushes start transparent and the change callback
        // runs only when a value changes.
        UpdateColors();

        // Clicks and focus pass to whatever lies under the placeholder.
        IsHitTestVisible = false;
        Focusable = false;
        // Motion.IsEnabled is read only here, when visibility flips, so the sweep starts and stops
        // with showing and hiding.
        IsVisibleChanged += (_, _) => UpdateSweep();
    }

    public double CornerRadius { get => (double)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var bounds = new Rect(RenderSize);
        if (bounds.Width <= 0 || bounds.Height <= 0) return;

        // The radius is capped at half the shorter side: a 200×11 bar with CornerRadius 6 uses
        // 5.5, a full pill.
        var radius = Math.Min(CornerRadius, Math.Min(bounds.Width, bounds.Height) / 2);
        drawingContext.DrawRoundedRectangle(_fill, pen: null, bounds, radius, radius); // neutral base
        drawingContext.DrawRoundedRectangle(_sweep, pen: null, bounds, radius, radius); // the sweep
    }

    private static void OnColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((Skeleton)d).UpdateColors();

    private void UpdateColors()
    {
        var baseColor = (Color)GetValue(BaseColorProperty);
        var shine = (Color)GetValue(ShineColorProperty);

        _fill.Color = baseColor;
        // The edge stops are the shine color at zero alpha rather than Colors.Transparent, so the
        // fade changes only opacity and does not drift toward Transparent's white.
        _left.Color = Color.FromArgb(0, shine.R, shine.G, shine.B);
        _shine.Color = shine;
        _right.Color = Color.FromArgb(0, shine.R, shine.G, shine.B);
    }

    // Animate only while visible and motion is enabled.
    private void UpdateSweep()
    {
        if (IsVisible && Motion.IsEnabled)
            _shift.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-1, 1, new Duration(TimeSpan.FromSeconds(1.6)))
            {
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            });
        else
        {
            // Passing null removes the animation, and X returns to the parked -1, leaving the
            // highlight off the shape.
            _shift.BeginAnimation(TranslateTransform.XProperty, null);
            _shift.X = -1;
        }
    }
}

// A column of placeholder rows shaped like the real ones it stands in for. Static and non-interactive.
public sealed class SkeletonList : StackPanel
{
    /// <summary>
    /// Both properties rebuild the rows on change; the constructor builds once for the defaults,
    /// which raise no callback.
    /// </summary>
    public static readonly DependencyProperty RowsProperty = DependencyProperty.Register(nameof(Rows), typeof(int),
        typeof(SkeletonList), new PropertyMetadata(4, (d, _) => ((SkeletonList)d).Build()));
    public static readonly DependencyProperty ShowIconProperty = DependencyProperty.Register(nameof(ShowIcon), typeof(bool),
        typeof(SkeletonList), new PropertyMetadata(true, (d, _) => ((SkeletonList)d).Build()));

    // Title / subtitle fractions of a row, varied so the list doesn't read as a ruler of repeats.
    private static readonly (double Title, double Sub)[] Widths =
    [
        (0.46, 0.30), (0.34, 0.22), (0.52, 0.36), (0.40, 0.26), (0.30, 0.20)
    ];

    public SkeletonList()
    {
        IsHitTestVisible = false;
        Focusable = false;
        Build();
    }

    public int Rows { get => (int)GetValue(RowsProperty); set => SetValue(RowsProperty, value); }
    public bool ShowIcon { get => (bool)GetValue(ShowIconProperty); set => SetValue(ShowIconProperty, value); }

    private void Build()
    {
        Children.Clear();
        // A negative Rows builds nothing. Rows cycle through Widths, so the sixth row (index 5)
        // reuses the first pair.
        for (var row = 0; row < Math.Max(0, Rows); row++)
        {
            var (title, sub) = Widths[row % Widths.Length];
            var line = new Grid { Margin = new Thickness(12, 8, 12, 8), MinHeight = 30 };
            // The Auto column holds the icon and shrinks to nothing when ShowIcon is false, so the
            // text takes the full line.
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            if (ShowIcon)
                line.Children.Add(new Skeleton { Width = 30, Height = 30, CornerRadius = 8, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center });

            // Text column reproduces the CtRow stack: title line, then a slightly shorter subtitle line.
            var text = new Grid { VerticalAlignment = VerticalAlignment.Center };
            // Star columns of title and 1 - title give the title bar that fraction of the text
            // width: 0.46 yields 46%.
            text.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(title, GridUnitType.Star) });
            text.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - title, GridUnitType.Star) });
            text.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            text.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            text.Children.Add(new Skeleton { Height = 11, CornerRadius = 5.5 });
            var subline = new Grid { Margin = new Thickness(0, 7, 0, 0) };
            subline.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(sub, GridUnitType.Star) });
            subline.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - sub, GridUnitType.Star) });
            subline.Children.Add(new Skeleton { Height = 9, CornerRadius = 4.5, Opacity = 0.7 });
            // The subtitle spans both title columns and splits the full text width by its own sub
            // fraction, for example 0.30 of it.
            Grid.SetRow(subline, 1); Grid.SetColumnSpan(subline, 2);
            text.Children.Add(subline);

            Grid.SetColumn(text, 1);
            line.Children.Add(text);
            Children.Add(line);
        }
    }
}
