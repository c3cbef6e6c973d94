/*
 * Plots each FpsHistoryPoint's average and low-1% FPS as two polylines with dots, inside a plot
 * area inset by fixed margins. Dotted horizontal gridlines are drawn at ticks from
 * ChartScaler.NiceTicks, and the first and last When labels sit under the area. OnRender builds
 * local X/Y mappers and passes them to DrawSeries once per series. Every dependency property is
 * AffectsRender, so any change redraws the chart.
 */
using System.Windows;
using System.Windows.Media;
using GarteVia.Presentation.Charts;

namespace GarteVia.App.Controls;

/// <summary>Average + low-1% FPS lines over recorded sessions: before-optimization points are hollow.</summary>
public sealed class FpsHistoryChart : FrameworkElement
{
    public static readonly DependencyProperty PointsProperty = DependencyProperty.Register(
        nameof(Points), typeof(IReadOnlyList<FpsHistoryPoint>), typeof(FpsHistoryChart),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty LineBrushProperty = DependencyProperty.Register(
        nameof(LineBrush), typeof(Brush), typeof(FpsHistoryChart),
        new FrameworkPropertyMetadata(Brushes.MediumPurple, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty LowBrushProperty = DependencyProperty.Register(
        nameof(LowBrush), typeof(Brush), typeof(FpsHistoryChart),
        new FrameworkPropertyMetadata(Brushes.SteelBlue, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty AxisBrushProperty = DependencyProperty.Register(
        nameof(AxisBrush), typeof(Brush), typeof(FpsHistoryChart),
        new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty DotFillBrushProperty = DependencyProperty.Register(
        nameof(DotFillBrush), typeof(Brush), typeof(FpsHistoryChart),
        new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>The sessions, plotted left to right.</summary>
    public IReadOnlyList<FpsHistoryPoint>? Points { get => (IReadOnlyList<FpsHistoryPoint>?)GetValue(PointsProperty); set => SetValue(PointsProperty, value); }

    /// <summary>Average-FPS line.</summary>
    public Brush LineBrush { get => (Brush)GetValue(LineBrushProperty); set => SetValue(LineBrushProperty, value); }

    /// <summary>Low-1% line.</summary>
    public Brush LowBrush { get => (Brush)GetValue(LowBrushProperty); set => SetValue(LowBrushProperty, value); }

    /// <summary>Axis labels and gridlines.</summary>
    public Brush AxisBrush { get => (Brush)GetValue(AxisBrushProperty); set => SetValue(AxisBrushProperty, value); }

    /// <summary>Fill of the before-optimization dots (hollow rendering).</summary>
    public Brush DotFillBrush { get => (Brush)GetValue(DotFillBrushProperty); set => SetValue(DotFillBrushProperty, value); }

    /// <summary>
    /// Requests 400×180 when unconstrained; otherwise it takes the full offered width and caps
    /// height at 180, so 600×300 offered gives 600×180.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(double.IsInfinity(availableSize.Width) ? 400 : availableSize.Width, double.IsInfinity(availableSize.Height) ? 180 : Math.Min(availableSize.Height, 180));

    protected override void OnRender(DrawingContext dc)
    {
        ArgumentNullException.ThrowIfNull(dc);
        var points = Points ?? Array.Empty<FpsHistoryPoint>();
        // The left margin holds the tick labels and the bottom margin holds the session labels.
        const double left = 44, bottom = 22, top = 8, right = 12;
        var w = ActualWidth - left - right;
        var h = ActualHeight - top - bottom;
        // Draws nothing at all for an empty list or a plot area 10 px or smaller in either
        // direction.
        if (w <= 10 || h <= 10 || points.Count == 0) return;

        // The scale covers the largest value from either series, and the last tick becomes yMax,
        // the value at the top edge.
        var ticks = ChartScaler.NiceTicks(points.Max(p => Math.Max(p.AverageFps, p.Low1Fps)), 4);
        double yMax = ticks[^1];
        // PixelsPerDip keeps the label text sharp at the monitor's DPI.
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var axis = new Pen(AxisBrush, 0.5) { DashStyle = DashStyles.Dot };
        var typeface = new Typeface("Segoe UI");
        FormattedText Label(string text) => new(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 10, AxisBrush, dpi);
        // A lone point is centred; otherwise points are spaced evenly, so with 3 points and w =
        // 300 they land at left+0, +150 and +300.
        double X(int i) => points.Count == 1 ? left + w / 2 : left + (double)i / (points.Count - 1) * w;
        // Values above yMax are clamped to the top edge; with h = 150, top = 8 and yMax = 120, 60
        // FPS maps to 8 + 150 − 75 = 83.
        double Y(double fps) => top + h - Math.Min(fps, yMax) / yMax * h;

        foreach (var tick in ticks)
        {
            double y = Y(tick);
            dc.DrawLine(axis, new(left, y), new(left + w, y));
            var label = Label(tick.ToString("0", System.Globalization.CultureInfo.CurrentCulture));
            // The tick label is right-aligned 6 px left of the plot area and vertically centred on
            // its gridline.
            dc.DrawText(label, new(left - label.Width - 6, y - label.Height / 2));
        }

        // X axis: first and last session labels only.
        var first = Label(points[0].When);
        dc.DrawText(first, new(left, top + h + 6));
        // With one point, only the first label is drawn, so it is not duplicated.
        if (points.Count > 1)
        {
            var last = Label(points[^1].When);
            dc.DrawText(last, new(left + w - last.Width, top + h + 6));
        }

        // The low series is drawn first so the average line and its dots paint over it.
        DrawSeries(dc, points, p => p.Low1Fps, new Pen(LowBrush, 1.5), LowBrush, X, Y);
        DrawSeries(dc, points, p => p.AverageFps, new Pen(LineBrush, 2), LineBrush, X, Y);
    }

    private void DrawSeries(DrawingContext dc, IReadOnlyList<FpsHistoryPoint> points, Func<FpsHistoryPoint, double> value, Pen pen, Brush brush, Func<int, double> x, Func<double, double> y)
    {
        // A line needs two or more points; a single point gets only its dot.
        if (points.Count > 1)
        {
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                // The figure is neither filled nor closed, so it stays an open polyline.
                ctx.BeginFigure(new(x(0), y(value(points[0]))), false, false);
                for (int i = 1; i < points.Count; i++) ctx.LineTo(new(x(i), y(value(points[i]))), true, true);
            }
            geometry.Freeze();
            dc.DrawGeometry(null, pen, geometry);
        }

        var dotPen = new Pen(brush, 1.5);
        for (int i = 0; i < points.Count; i++)
        {
            // Before-optimization points are hollow.
            dc.DrawEllipse(points[i].IsBefore ? DotFillBrush : brush, dotPen, new(x(i), y(value(points[i]))), 3.5, 3.5);
        }
    }
}
