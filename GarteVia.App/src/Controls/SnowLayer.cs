/*
 * Draws either drifting dots or bursts of coloured sparks across its whole area, repainting about
 * thirty times a second while a render-priority timer runs. Seed turns Flakes into a fixed array
 * of fractional positions, sizes, speeds and phases. OnRender passes the elapsed time to DrawSnow
 * or DrawFireworks, which place every particle from that time alone. Run starts the timer only
 * when the layer is loaded and visible and Motion.IsEnabled is true; otherwise it stops the timer,
 * and Seconds then reports a fixed time.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace GarteVia.App.Controls;

public enum SnowLayerMode { Snow, Fireworks }

/// <summary>
/// A seeded particle layer drawn over the whole window — gentle snowfall or occasional fireworks. Positions
/// are computed from the animation clock rather than integrated, so one second of particles is identical
/// everywhere: reduced motion or a hidden window stops the timer and leaves one calm frame behind.
/// </summary>
public sealed class SnowLayer : FrameworkElement
{
    /// <summary>
    /// Changing Flakes reseeds the particle array. Fireworks read Flakes directly instead of using
    /// the array.
    /// </summary>
    public static readonly DependencyProperty FlakesProperty =
        DependencyProperty.Register(nameof(Flakes), typeof(int), typeof(SnowLayer),
            new FrameworkPropertyMetadata(36, FrameworkPropertyMetadataOptions.AffectsRender,
                (d, _) => ((SnowLayer)d).Seed()));

    public static readonly DependencyProperty FlakeBrushProperty =
        DependencyProperty.Register(nameof(FlakeBrush), typeof(Brush), typeof(SnowLayer),
            new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ModeProperty =
        DependencyProperty.Register(nameof(Mode), typeof(SnowLayerMode), typeof(SnowLayer),
            new FrameworkPropertyMetadata(SnowLayerMode.Snow, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Without AffectsRender, a change here only shows up on the next timer tick.
    /// </summary>
    public static readonly DependencyProperty PauseWhenInactiveProperty =
        DependencyProperty.Register(nameof(PauseWhenInactive), typeof(bool), typeof(SnowLayer),
            new FrameworkPropertyMetadata(true));

    private static readonly Color[] Sparks =
    [
        Color.FromRgb(0xFB, 0xBF, 0x24), Color.FromRgb(0xF4, 0x72, 0xB6), Color.FromRgb(0xA7, 0x8B, 0xFA),
        Color.FromRgb(0x38, 0xBD, 0xF8), Color.FromRgb(0x4A, 0xDE, 0x80),
    ];

    /// <summary>
    /// 33 ms gives roughly 30 frames a second.
    /// </summary>
    private readonly DispatcherTimer _timer = new(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
    private readonly long _started = Stopwatch.GetTimestamp();
    /// <summary>
    /// Set on Loaded and null before that, so until then the tick's window checks pass and it
    /// repaints.
    /// </summary>
    private Window? _window;
    // Fractions of the layer's size, each particle's own clock, size, and phase.
    private (double X, double Y, double Depth, double Speed, double Phase)[] _flakes = System.Array.Empty<(double X, double Y, double Depth, double Speed, double Phase)>();

    public SnowLayer()
    {
        IsHitTestVisible = false;
        Focusable = false;
        Seed();
        _timer.Tick += (_, _) =>
        {
            // Returning skips the repaint but keeps the timer running, so drawing resumes at the
            // current clock time rather than where it paused.
            if ((PauseWhenInactive && _window is { IsActive: false }) || _window is { WindowState: WindowState.Minimized })
                return;
            InvalidateVisual();
        };
        Loaded += (_, _) => { _window = Window.GetWindow(this); Run(); };
        Unloaded += (_, _) => _timer.Stop();
        IsVisibleChanged += (_, _) => Run();
    }

    public int Flakes
    {
        get => (int)GetValue(FlakesProperty);
        set => SetValue(FlakesProperty, value);
    }

    public Brush FlakeBrush
    {
        get => (Brush)GetValue(FlakeBrushProperty);
        set => SetValue(FlakeBrushProperty, value);
    }

    public SnowLayerMode Mode
    {
        get => (SnowLayerMode)GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }

    public bool PauseWhenInactive
    {
        get => (bool)GetValue(PauseWhenInactiveProperty);
        set => SetValue(PauseWhenInactiveProperty, value);
    }

    private void Run()
    {
        // Stopping also repaints once, so the still frame uses the fixed Seconds value.
        if (IsVisible && IsLoaded && Motion.IsEnabled) _timer.Start();
        else { _timer.Stop(); InvalidateVisual(); }
    }

    private void Seed()
    {
        // Clamped to 0..400, so a negative Flakes leaves an empty array and no snow.
        var count = Math.Clamp(Flakes, 0, 400);
        _flakes = new (double, double, double, double, double)[count];
        for (var i = 0; i < count; i++)
        {
            // Products of primes taken modulo spread the particles without a random generator. For
            // i = 3: X = 23757 % 1000 / 1000 = 0.757, Depth = 1.2 + 3 * 0.45 = 2.55, and Speed =
            // 14 + 51 * 0.5 = 39.5.
            _flakes[i] = (
                X: i * 7919 % 1000 / 1000.0,
                Y: i * 104729 % 1000 / 1000.0,
                Depth: 1.2 + (i * 31 % 5) * 0.45,
                Speed: 14 + i * 17 % 60 * 0.5,
                Phase: i * 13 % 628 / 100.0);
        }
    }

    /// <summary>
    /// A stopped timer freezes time at 6.5 s. At that time burst 0 is 0.1 s into its cycle and is
    /// visible.
    /// </summary>
    private double Seconds => _timer.IsEnabled ? Stopwatch.GetElapsedTime(_started).TotalSeconds : 6.5;

    protected override void OnRender(DrawingContext drawingContext)
    {
        ArgumentNullException.ThrowIfNull(drawingContext);
        var w = ActualWidth;
        var h = ActualHeight;
        if (w <= 0 || h <= 0) return;
        // The clip keeps swaying flakes and spreading sparks inside the layer's bounds.
        drawingContext.PushClip(new RectangleGeometry(new Rect(0, 0, w, h)));
        if (Mode == SnowLayerMode.Fireworks) DrawFireworks(drawingContext, w, h, Seconds);
        else DrawSnow(drawingContext, w, h, Seconds);
        drawingContext.Pop();
    }

    private void DrawSnow(DrawingContext dc, double w, double h, double t)
    {
        var brush = FlakeBrush;
        foreach (var f in _flakes)
        {
            // The 20-pixel padding lets a flake leave 10 px below the bottom and re-enter 10 px
            // above the top. With h = 400, Y = 0.5, Speed 20 and t = 10, the result is 410 % 420 -
            // 10 = 400.
            var y = (f.Y * (h + 20) + f.Speed * t) % (h + 20) - 10;         // fell down, wrapped above
            var x = f.X * w + Math.Sin(t * 0.8 + f.Phase) * 8;              // drift sideways
            dc.DrawEllipse(brush, null, new Point(x, y), f.Depth, f.Depth);
        }
    }

    private void DrawFireworks(DrawingContext dc, double w, double h, double t)
    {
        // Clamped separately from Seed, to 8..40 sparks per burst.
        var perBurst = Math.Clamp(Flakes, 8, 40);
        for (var burst = 0; burst < 4; burst++)
        {
            // Each burst repeats every 3.2 s, offset 0.55 s from the previous one, and is lit for
            // the first half of its cycle.
            var cycle = (t + burst * 0.55) % 3.2;                            // a quiet stagger per burst
            if (cycle > 1.6) continue;                                       // dark between the fireworks
            // The count of completed cycles moves each new burst and shifts its colour. For burst
            // 1 at t = 6.5, generation is 2 and cx = w * (0.18 + 83 % 64 / 100) = 0.37w.
            var generation = (int)((t + burst * 0.55) / 3.2);
            var cx = w * (0.18 + (burst * 37 + generation * 23) % 64 / 100.0);
            var cy = h * (0.15 + (burst * 53 + generation * 11) % 35 / 100.0);
            var life = cycle / 1.6;                                          // 0 fresh, 1 fading
            // A cubic ease-out makes the radius jump early and then settle. At life 0.5 the radius
            // is 87.5% of 0.22 of the shorter side.
            var radius = Math.Min(w, h) * 0.22 * (1 - Math.Pow(1 - life, 3));
            var color = Sparks[(burst + generation) % Sparks.Length];
            // Alpha falls linearly from 255 to 0 over the burst's life.
            var brush = new SolidColorBrush(Color.FromArgb((byte)(255 * (1 - life)), color.R, color.G, color.B));
            brush.Freeze();
            for (var i = 0; i < perBurst; i++)
            {
                var angle = Math.PI * 2 * i / perBurst + burst;              // staggered fans, not rings
                var x = cx + Math.Cos(angle) * radius;
                var y = cy + Math.Sin(angle) * radius + life * life * 12;    // heavier on the way out (gravity)
                dc.DrawEllipse(brush, null, new Point(x, y), 2.2, 2.2);
            }
        }
    }
}
