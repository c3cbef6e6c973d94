using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using GarteVia.Core.Localization;

namespace GarteVia.App.Controls;

/// <summary>The usage line — 0–100 % with horizontal gridlines, time labels, a smooth Catmull-Rom curve with
/// a soft fill, and a halo on the latest sample. A null sample breaks the line.</summary>
public sealed class UsageChart : FrameworkElement
{
    public static readonly DependencyProperty ValuesProperty =
        DependencyProperty.Register(nameof(Values), typeof(IReadOnlyList<double?>), typeof(UsageChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CapacityProperty =
        DependencyProperty.Register(nameof(Capacity), typeof(int), typeof(UsageChart),
            new FrameworkPropertyMetadata(60, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty LineBrushProperty =
        DependencyProperty.Register(nameof(LineBrush), typeof(Brush), typeof(UsageChart),
            new FrameworkPropertyMetadata(Brushes.MediumPurple, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty FillBrushProperty =
        DependencyProperty.Register(nameof(FillBrush), typeof(Brush), typeof(UsageChart),
            new FrameworkPropertyMetadata((Brush?)null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty GridBrushProperty =
        DependencyProperty.Register(nameof(GridBrush), typeof(Brush), typeof(UsageChart),
            new FrameworkPropertyMetadata(Brushes.DimGray, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty LabelBrushProperty =
        DependencyProperty.Register(nameof(LabelBrush), typeof(Brush), typeof(UsageChart),
            new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    private static readonly Brush Halo = Frozen(new SolidColorBrush(Color.FromArgb(64, 255, 255, 255)));

    public IReadOnlyList<double?> Values { get => (IReadOnlyList<double?>)GetValue(ValuesProperty); set => SetValue(ValuesProperty, value); }
    public int Capacity { get => (int)GetValue(CapacityProperty); set => SetValue(CapacityProperty, value); }
    public Brush LineBrush { get => (Brush)GetValue(LineBrushProperty); set => SetValue(LineBrushProperty, value); }
    public Brush? FillBrush { get => (Brush?)GetValue(FillBrushProperty); set => SetValue(FillBrushProperty, value); }
    public Brush GridBrush { get => (Brush)GetValue(GridBrushProperty); set => SetValue(GridBrushProperty, value); }
    public Brush LabelBrush { get => (Brush)GetValue(LabelBrushProperty); set => SetValue(LabelBrushProperty, value); }

    // A fixed-height plot: width is whatever the window gives, height is the chart's.
    protected override Size MeasureOverride(Size availableSize) =>
        new(double.IsInfinity(availableSize.Width) ? 500 : availableSize.Width, double.IsInfinity(availableSize.Height) ? 240 : availableSize.Height);

    protected override void OnRender(DrawingContext dc)
    {
        ArgumentNullException.ThrowIfNull(dc);
        const double left = 44, right = 10, top = 8, footer = 26;
        int offset, capacity;
        var width = ActualWidth - left - right;
        var height = ActualHeight - top - footer;
        if (width <= 20 || height <= 20) return;
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var typeface = new Typeface(TextElement.GetFontFamily(this), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        FormattedText Label(string text) => new(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 11, LabelBrush, dpi);
        // With a full window and capacity 60, sample 0 lands at the left edge and sample 59 at the
        // right; offset shifts a shorter run to the right.
        double X(int index) => left + (offset + index) / (double)(capacity - 1) * width;
        // Values outside 0–100 are pinned to the plot's bottom or top edge instead of being drawn
        // outside it.
        double Y(double percent) => top + height - Math.Clamp(percent, 0, 100) / 100 * height;

        // Horizontal gridlines and the matching % scale on the left — pixel-aligned so they stay 1px.
        var pen = new Pen(GridBrush, 1);
        pen.Freeze();
        for (var pct = 0; pct <= 100; pct += 20)
        {
            // Rounding and then adding half a pixel puts a 1 px line on one device pixel row
            // instead of blurring it across two.
            var gy = Math.Round(top + height - pct / 100.0 * height) + 0.5;
            dc.DrawLine(pen, new Point(left, gy), new Point(left + width, gy));
            var formatted = Label(pct.ToString(System.Globalization.CultureInfo.CurrentCulture) + "%");
            dc.DrawText(formatted, new Point(left - formatted.Width - 10, gy - formatted.Height / 2));
        }

        var values = Values ?? Array.Empty<double?>();
        // At least two slots are kept so that X never divides by zero.
        capacity = Math.Max(2, Capacity);
        // Tick labels assume the window is full; until it is, the count shows instead.
        var collecting = values.Count < capacity;
        // The window's left edge is "60 s ago", its right "now" — while the first minute is still filling up
        // it says so plainly, so the window reads as the thing that will fill rather than as a gap.
        if (collecting)
        {
            var note = Label(values.Count == 0
                ? Loc.T("Collecting…")
                : Loc.T($"Collecting… {values.Count} of {capacity} s"));
            dc.DrawText(note, new Point(left + width - note.Width, top + height + 8));
        }
        else
        {
            // The tick labels are spaced evenly, with the first aligned left, the last aligned
            // right and the rest centred on their positions.
            string[] ticks = ["60 s", "45 s", "30 s", "15 s", Loc.T("Now")];
            for (var t = 0; t < ticks.Length; t++)
            {
                var label = Label(ticks[t]);
                var positionX = left + t / (double)(ticks.Length - 1) * width;
                var drawX = t == 0 ? positionX : t == ticks.Length - 1 ? positionX - label.Width : positionX - label.Width / 2;
                dc.DrawText(label, new Point(drawX, top + height + 8));
            }
        }

        // A plot that's filling starts where the data is; only a full window reserves the room left for the
        // samples still to come.
        offset = collecting ? 0 : capacity - values.Count;
        // A null sample ends the line; the remaining runs are drawn on their own.
        var runs = new List<List<Point>>();
        List<Point>? current = null;
        for (var index = 0; index < values.Count; index++)
        {
            if (values[index] is not { } percent) { current = null; continue; }
            if (current is null) { current = new List<Point>(); runs.Add(current); }
            current.Add(new Point(X(index), Y(percent)));
        }
        var stroke = new Pen(LineBrush, 2.5) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        stroke.Freeze();
        var bottom = top + height;
        // A single-sample run has nothing to join to; the halo draws its point.
        foreach (var run in runs.Where(static r => r.Count > 1).Select(Eased))
        {
            // The fill is drawn before the stroke so the line stays on top. Both use the same
            // eased points, so they coincide.
            if (FillBrush is { } fill) dc.DrawGeometry(fill, null, Smooth(run, top, bottom, bottom));
            dc.DrawGeometry(null, stroke, Smooth(run, top, bottom, null));
        }

        // The latest sample gets a halo so it reads as "now" against the line.
        if (runs.Count > 0 && runs[^1].Count > 0 && values.Count > 0 && values[^1] is not null)
        {
            var lastPoint = runs[^1][^1];
            var ring = new Pen(LineBrush, 2);
            ring.Freeze();
            dc.DrawEllipse(Halo, null, lastPoint, 9, 9);
            dc.DrawEllipse(LineBrush, ring, lastPoint, 4.5, 4.5);
        }
    }

    /// <summary>
    /// Smoothed for display only — the stored samples stay raw, so nothing downstream of the chart sees the
    /// smoothing. Each point's height is blended with its <em>neighbours</em>' (its X stays put), and the
    /// newest point keeps its exact value.
    /// </summary>
    private static List<Point> Eased(List<Point> run)
    {
        var points = new List<Point>(run.Count);
        for (var i = 0; i < run.Count; i++)
        {
            // Endpoints are blended one-sided: a three-point run with heights 10, 40, 70 eases to
            // 20, 40, 70.
            var y = i == run.Count - 1 ? run[i].Y
                : i == 0 ? (2 * run[0].Y + run[1].Y) / 3
                : (run[i - 1].Y + 2 * run[i].Y + run[i + 1].Y) / 4;
            points.Add(new Point(run[i].X, y));
        }
        return points;
    }

    private static Brush Frozen(Brush brush) { brush.Freeze(); return brush; }

    /// <summary>Catmull-Rom through the points as bezier segments, Y-clamped to the plot so the fill and the overshoot can't leave it.
    /// A <paramref name="closeTo"/> drops the run's ends to that height and closes the figure — for the fill, which has to end somewhere.</summary>
    private static StreamGeometry Smooth(IReadOnlyList<Point> p, double minY, double maxY, double? closeTo)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // For a fill, the figure starts on the baseline below the first point and climbs to it
            // without a stroke, closing into a filled area under the curve.
            context.BeginFigure(closeTo is { } close ? new Point(p[0].X, close) : p[0], isFilled: closeTo is not null, isClosed: closeTo is not null);
            if (closeTo is not null) context.LineTo(p[0], isStroked: false, isSmoothJoin: false);
            for (var i = 0; i < p.Count - 1; i++)
            {
                // The end points are repeated as their own outer neighbours, so the curve starts
                // and ends without overshoot past the run.
                var a = p[Math.Max(i - 1, 0)]; var b = p[i]; var c = p[i + 1]; var d = p[Math.Min(i + 2, p.Count - 1)];
                // Control points at one sixth of the neighbour span give a Catmull-Rom curve;
                // clamping only the Y keeps a steep turn inside the plot.
                var c1 = new Point(b.X + (c.X - a.X) / 6, Math.Clamp(b.Y + (c.Y - a.Y) / 6, minY, maxY));
                var c2 = new Point(c.X - (d.X - b.X) / 6, Math.Clamp(c.Y - (d.Y - b.Y) / 6, minY, maxY));
                context.BezierTo(c1, c2, c, isStroked: true, isSmoothJoin: true);
            }
            if (closeTo is { } close2) context.LineTo(new Point(p[p.Count - 1].X, close2), isStroked: false, isSmoothJoin: false);
        }
        geometry.Freeze();
        return geometry;
    }
}
