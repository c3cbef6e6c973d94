/*
 * Draws a crosshair design as a WPF element, optionally over a pixel grid and with dashed outlines
 * for hidden arms and the selected rule, and maps pointer points back to arms and rules. Origin
 * turns Zoom, DPI, the design's centre, OffsetX/OffsetY and PanX/PanY into one pixel size and
 * top-left. OnRender and the hit tests both use it, so drawing and picking agree. OnRender builds
 * a per-render brush table and draws in this order: grid, hidden-arm outlines, glow, shapes,
 * selection. Glows, round-part bitmaps and image bitmaps live in static caches shared by every
 * instance, so the static brushes and bitmaps are frozen before they are stored.
 */
#region Usings

using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GarteVia.Core.Crosshair;

#endregion

namespace GarteVia.App.Controls;

/// <summary>
///     Renders a crosshair design: its shapes as filled rectangles, ellipses and
///     images, with the design's glow underneath. The <see cref="DevicePixels" />
///     view lays the same pixels out on the monitor's own pixels.
///     <see cref="ShowHiddenLines" /> outlines every arm the design doesn't show
///     (only while <see cref="DevicePixels" /> is off) so it can be seen and
///     picked; <see cref="ShowGrid" /> draws a pixel grid underneath everything.
/// </summary>
public sealed class CrosshairCanvas : FrameworkElement
{
    /// <summary>
    /// Dashed outline for hidden arms and for missing images. WPF dash lengths are multiples of the
    /// pen thickness, so [3, 2] at 1.5 gives 4.5-unit dashes with 3-unit gaps.
    /// </summary>
    private static readonly Pen HiddenLinePen = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromArgb(200, 255, 255, 255))), 1.5)
    {
        DashStyle = Freeze(new DashStyle([3, 2], 0))
    });

    /// <summary>
    /// A faint fill behind hidden-arm outlines and missing-image boxes, so the area reads as a
    /// target and not just a line.
    /// </summary>
    private static readonly Brush HiddenLineFill = Freeze(new SolidColorBrush(Color.FromArgb(26, 255, 255, 255)));

    public static readonly DependencyProperty DesignProperty =
        DependencyProperty.Register(nameof(Design), typeof(CrosshairDesign), typeof(CrosshairCanvas),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ZoomProperty =
        DependencyProperty.Register(nameof(Zoom), typeof(double), typeof(CrosshairCanvas),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty DevicePixelsProperty =
        DependencyProperty.Register(nameof(DevicePixels), typeof(bool), typeof(CrosshairCanvas),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ShowHiddenLinesProperty =
        DependencyProperty.Register(nameof(ShowHiddenLines), typeof(bool), typeof(CrosshairCanvas),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// OffsetX and OffsetY count whole crosshair pixels: Origin multiplies them by the pixel size.
    /// PanX and PanY are in WPF units and are rounded there.
    /// </summary>
    public static readonly DependencyProperty OffsetXProperty =
        DependencyProperty.Register(nameof(OffsetX), typeof(int), typeof(CrosshairCanvas),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty OffsetYProperty =
        DependencyProperty.Register(nameof(OffsetY), typeof(int), typeof(CrosshairCanvas),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty PanXProperty =
        DependencyProperty.Register(nameof(PanX), typeof(double), typeof(CrosshairCanvas),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty PanYProperty =
        DependencyProperty.Register(nameof(PanY), typeof(double), typeof(CrosshairCanvas),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ShowGridProperty =
        DependencyProperty.Register(nameof(ShowGrid), typeof(bool), typeof(CrosshairCanvas),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty GridOnLightProperty =
        DependencyProperty.Register(nameof(GridOnLight), typeof(bool), typeof(CrosshairCanvas),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Grid brushes. The light pair is drawn on light backgrounds and the dark pair on dark ones,
    /// as GridOnLight chooses; each guide brush is stronger than its line brush.
    /// </summary>
    private static readonly Brush GridDark = Freeze(new SolidColorBrush(Color.FromArgb(14, 255, 255, 255)));
    private static readonly Brush GridDarkGuide = Freeze(new SolidColorBrush(Color.FromArgb(36, 255, 255, 255)));
    private static readonly Brush GridLight = Freeze(new SolidColorBrush(Color.FromArgb(20, 0, 0, 0)));
    private static readonly Brush GridLightGuide = Freeze(new SolidColorBrush(Color.FromArgb(46, 0, 0, 0)));

    /// <summary>
    /// Image bitmaps are keyed weakly by the raster object, so an entry lasts only as long as the
    /// raster it came from and is built at most once for it.
    /// </summary>
    private static readonly ConditionalWeakTable<CrosshairPixels, BitmapSource> Bitmaps = new();

    /// <summary>
    /// Round-part bitmaps are keyed by every value that changes their pixels. Once the cache
    /// reaches MaxRoundPixels it is emptied whole, not trimmed.
    /// </summary>
    private static readonly Dictionary<(CrosshairPart Part, int Width, int Height, int Stroke, Color Color), (BitmapSource Image, int Overshoot)>
        RoundPixels = new();
    private const int MaxRoundPixels = 96;

    /// <summary>
    /// Glows keyed by design. Like RoundPixels, it is cleared whole once it holds MaxGlows entries.
    /// </summary>
    private static readonly Dictionary<CrosshairDesign, (BitmapSource Image, int Left, int Top)> Glows = new();
    private const int MaxGlows = 32;

    /// <summary>The image store the image shapes are rastered from.</summary>
    public static CrosshairImageStore? Images { get; set; }

    public CrosshairCanvas()
    {
        // Nearest-neighbour scaling keeps the 96-DPI glow and round-part bitmaps as hard square
        // blocks when they are stretched by the zoom.
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
    }

    static CrosshairCanvas()
    {
        // Hit testing and focus are off, so pointer input goes to whatever lies beneath. ArmAt and
        // LayerAt work from a given point with their own geometry, not from WPF hit testing.
        FocusableProperty.OverrideMetadata(typeof(CrosshairCanvas), new FrameworkPropertyMetadata(false));
        IsHitTestVisibleProperty.OverrideMetadata(typeof(CrosshairCanvas), new FrameworkPropertyMetadata(false));
        // Snapping keeps the whole-unit rectangles from Origin and DrawGrid on device pixel edges.
        SnapsToDevicePixelsProperty.OverrideMetadata(typeof(CrosshairCanvas), new FrameworkPropertyMetadata(true));
    }

    public CrosshairDesign? Design
    {
        get => (CrosshairDesign?)GetValue(DesignProperty);
        set => SetValue(DesignProperty, value);
    }

    public double Zoom
    {
        get => (double)GetValue(ZoomProperty);
        set => SetValue(ZoomProperty, value);
    }

    public bool DevicePixels
    {
        get => (bool)GetValue(DevicePixelsProperty);
        set => SetValue(DevicePixelsProperty, value);
    }

    public double PanX
    {
        get => (double)GetValue(PanXProperty);
        set => SetValue(PanXProperty, value);
    }

    public double PanY
    {
        get => (double)GetValue(PanYProperty);
        set => SetValue(PanYProperty, value);
    }

    /// <summary>A grid line every crosshair pixel from zoom 8 up, else about every 16 units, and the two centre lines.</summary>
    public bool ShowGrid
    {
        get => (bool)GetValue(ShowGridProperty);
        set => SetValue(ShowGridProperty, value);
    }

    public bool GridOnLight
    {
        get => (bool)GetValue(GridOnLightProperty);
        set => SetValue(GridOnLightProperty, value);
    }

    /// <summary>Outlines every arm the design doesn't show, so it can be seen and picked.</summary>
    public bool ShowHiddenLines
    {
        get => (bool)GetValue(ShowHiddenLinesProperty);
        set => SetValue(ShowHiddenLinesProperty, value);
    }

    public int OffsetX
    {
        get => (int)GetValue(OffsetXProperty);
        set => SetValue(OffsetXProperty, value);
    }

    public int OffsetY
    {
        get => (int)GetValue(OffsetYProperty);
        set => SetValue(OffsetYProperty, value);
    }

    /// <summary>
    /// Origin divides by the DPI scale in the device-pixel view, so a DPI change moves every pixel
    /// and needs a redraw.
    /// </summary>
    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi) => InvalidateVisual();

    /// <summary>The rule being edited, outlined with a dashed line; -1 for none.</summary>
    public static readonly DependencyProperty SelectedLayerProperty =
        DependencyProperty.Register(nameof(SelectedLayer), typeof(int), typeof(CrosshairCanvas),
            new FrameworkPropertyMetadata(-1, FrameworkPropertyMetadataOptions.AffectsRender));

    public int SelectedLayer
    {
        get => (int)GetValue(SelectedLayerProperty);
        set => SetValue(SelectedLayerProperty, value);
    }

    /// <summary>
    /// Selection outline: a light dashed pen over the wider dark SelectionHalo, so the dashes stand
    /// out on both light and dark backgrounds.
    /// </summary>
    private static readonly Pen SelectionPen = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromRgb(167, 139, 250))), 1.5)
    {
        DashStyle = Freeze(new DashStyle([4, 2], 0))
    });

    private static readonly Pen SelectionHalo = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromArgb(140, 14, 15, 22))), 3.5));

    /// <summary>
    ///     The arm under the pointer, or null. An arm too small to see still
    ///     selects, by a small allowance outside its box.
    /// </summary>
    public CrosshairArm? ArmAt(Point point)
    {
        CrosshairDesign? design = Design;
        // Returns null in the device-pixel view, where hidden arms are not outlined, and also when
        // CrosshairSimple.Lines yields nothing for the design.
        if (design is null || DevicePixels || !CrosshairSimple.Lines(design).Any()) return null;

        var (step, cx, cy) = ToCrosshair(point);
        // The padding is in crosshair pixels: at least 8 WPF units, but never under 1.5 crosshair
        // pixels. At zoom 2 it is 4 crosshair pixels (8 units); at zoom 16 it is 1.5 (24 units).
        double pad = Math.Max(1.5, 8 / step);

        // The first arm in CrosshairGeometry.Arms order whose padded box holds the point wins. An
        // arm with no box is skipped.
        foreach (CrosshairArm arm in CrosshairGeometry.Arms)
        {
            CrosshairShape? box = CrosshairGeometry.ArmBox(design, arm);
            if (box is not null
                && cx >= box.X - pad && cx <= box.X + box.Width + pad
                && cy >= box.Y - pad && cy <= box.Y + box.Height + pad)
                return arm;
        }

        return null;
    }

    /// <summary>The rule of the design's list under the pointer - the visible ones first, last drawn winning - or -1.</summary>
    public int LayerAt(Point point)
    {
        CrosshairDesign? design = Design;
        if (design is null || DevicePixels) return -1;

        var (step, cx, cy) = ToCrosshair(point);
        // Same scheme as ArmAt with smaller limits: at zoom 2 the padding is 3 crosshair pixels,
        // at zoom 10 it is 1.
        double pad = Math.Max(1.0, 6 / step);

        bool Hit(CrosshairBox box)
            => cx >= box.X - pad && cx <= box.X + box.Width + pad
            && cy >= box.Y - pad && cy <= box.Y + box.Height + pad;

        IReadOnlyList<CrosshairBox> boxes = CrosshairGeometry.LayerBoxes(design);
        IReadOnlyList<CrosshairLayer> layers = design.EffectiveLayers;
        // Pass 0 checks visible rules only and pass 1 hidden ones, each from the last index down.
        // A visible rule therefore beats a hidden one beneath it, and among equals the one drawn
        // last wins. layers is read at the box index, so the two lists must line up.
        for (int pass = 0; pass < 2; pass++)
            for (int i = boxes.Count - 1; i >= 0; i--)
                if (layers[i].Visible == (pass == 0) && Hit(boxes[i]))
                    return i;

        return -1;
    }

    private (double Step, double X, double Y) ToCrosshair(Point point)
    {
        (double step, double left, double top) = Origin(1);
        return (step, (point.X - left) / step, (point.Y - top) / step);
    }

    /// <summary>
    ///     The size of one crosshair pixel in WPF units and where the crosshair's
    ///     top-left lands, centred, offset and panned. <paramref name="scale" /> is
    ///     the DPI scale the device-pixel view divides by; the other view ignores it.
    /// </summary>
    private (double Step, double Left, double Top) Origin(double scale)
    {
        (double middleX, double middleY) = Middle();

        double pixel;
        double left;
        double top;
        if (DevicePixels)
        {
            // Device-pixel view: Zoom device pixels per crosshair pixel. The control centre is
            // rounded to a device pixel before the centre is subtracted, so the top-left lands on
            // a device pixel. With width 200, scale 1.5, Zoom 4 and middle 0.5: pixel is 2.667 and
            // left is (150 - 2) / 1.5 = 98.667 units, which is device pixel 148.
            pixel = Zoom / scale;
            left = (Math.Round(ActualWidth * scale / 2) - Math.Floor(middleX * Zoom)) / scale;
            top = (Math.Round(ActualHeight * scale / 2) - Math.Floor(middleY * Zoom)) / scale;
        }
        else
        {
            // Normal view: Zoom WPF units per crosshair pixel, with the top-left rounded to a
            // whole unit. With width 200, Zoom 8 and middle 0.5: left = round(100 - 4) = 96.
            pixel = Zoom;
            left = Math.Round(ActualWidth / 2 - middleX * pixel);
            top = Math.Round(ActualHeight / 2 - middleY * pixel);
        }

        // The offset moves by whole crosshair pixels, while the pan is rounded in WPF units after
        // the centring.
        return (pixel, left + OffsetX * pixel + Math.Round(PanX), top + OffsetY * pixel + Math.Round(PanY));
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        ArgumentNullException.ThrowIfNull(drawingContext);
        CrosshairDesign? design = Design;
        // Nothing is drawn without a design or before layout has given the control a size.
        if (design is null || ActualWidth <= 0 || ActualHeight <= 0) return;

        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        (double pixel, double left, double top) = Origin(dpi.DpiScaleX);

        if (ShowGrid && !DevicePixels) DrawGrid(drawingContext, pixel, left, top);

        if (ShowHiddenLines && !DevicePixels)
            foreach (CrosshairArm arm in CrosshairGeometry.Arms.Where(a => !design.Shows(a)))
                if (CrosshairGeometry.ArmBox(design, arm) is { } box)
                {
                    var rect = new Rect(left + box.X * pixel, top + box.Y * pixel,
                        box.Width * pixel, box.Height * pixel);
                    // Grown by 2 units on every side so that a zero-width or one-pixel arm still
                    // shows a visible outline.
                    rect.Inflate(2, 2);
                    drawingContext.DrawRoundedRectangle(HiddenLineFill, HiddenLinePen, rect, 3, 3);
                }

        IReadOnlyList<CrosshairShape> shapes = CrosshairGeometry.Shapes(design);
        // Brushes are made once per colour, alpha and outline kind for each render. Every one is a
        // SolidColorBrush, which DrawShape relies on when it casts.
        var brushes = new Dictionary<(uint, double, bool), Brush>();

        Brush BrushFor(CrosshairShape s)
        {
            if (!brushes.TryGetValue((s.Rgb, s.Alpha, s.IsOutline), out Brush? brush))
            {
                // Outlines are black at 224 times alpha (alpha 0.5 gives 112). Fills take red,
                // green and blue from bits 16-23, 8-15 and 0-7 of Rgb, with alpha times 255
                // rounded.
                brush = Freeze(new SolidColorBrush(s.IsOutline
                    ? Color.FromArgb((byte)Math.Round(224 * s.Alpha), 0, 0, 0)
                    : Color.FromArgb((byte)Math.Round(255 * s.Alpha), (byte)(s.Rgb >> 16), (byte)(s.Rgb >> 8),
                        (byte)s.Rgb)));
                brushes[(s.Rgb, s.Alpha, s.IsOutline)] = brush;
            }

            return brush;
        }

        // The design's opacity fades the glow and the shapes together. It is popped before the
        // selection outline, so that outline is always drawn at full strength.
        drawingContext.PushOpacity(design.Opacity);

        // The glow goes under every shape.
        if (GlowOf(design, shapes, BrushFor) is { } glow)
            drawingContext.DrawImage(glow.Bitmap,
                new Rect(left + glow.Left * pixel, top + glow.Top * pixel,
                    glow.Bitmap.PixelWidth * pixel, glow.Bitmap.PixelHeight * pixel));

        foreach (CrosshairShape shape in shapes)
            DrawShape(drawingContext, shape, BrushFor(shape),
                left, top, pixel, Zoom >= 2, !DevicePixels);
        drawingContext.Pop();

        // The rule being edited, outlined on top of the pixels.
        if (!DevicePixels && SelectedLayer >= 0)
        {
            IReadOnlyList<CrosshairBox>? boxes = CrosshairGeometry.LayerBoxes(design);
            // The index is checked against the box count, so a stale SelectedLayer draws nothing.
            if (boxes is not null && SelectedLayer < boxes.Count)
            {
                CrosshairBox box = boxes[SelectedLayer];
                var rect = new Rect(left + box.X * pixel, top + box.Y * pixel,
                    box.Width * pixel, box.Height * pixel);
                // Inflated by 4 units, more than the hidden-arm outline, so the selection sits
                // outside it.
                rect.Inflate(4, 4);
                drawingContext.DrawRoundedRectangle(null, SelectionHalo, rect, 3, 3);
                drawingContext.DrawRoundedRectangle(null, SelectionPen, rect, 3, 3);
            }
        }
    }

    private static void DrawShape(DrawingContext dc, CrosshairShape shape, Brush brush,
        double left, double top, double pixel, bool bigPixels, bool showMissing)
    {
        var centre = new Point(left + (shape.X + shape.Width / 2.0) * pixel,
            top + (shape.Y + shape.Height / 2.0) * pixel);
        // Cases are tried in order, so a Dot or round Circle with bigPixels takes the bitmap path
        // before the vector cases below.
        switch (shape.Part)
        {
            // On zoom 2 and up a round part is drawn from a cached bitmap, so
            // its edge pixels show.
            case CrosshairPart.Dot when bigPixels:
            case CrosshairPart.Circle when shape.Round && bigPixels:
                // The cast holds because every brush reaching here comes from a
                // SolidColorBrush-only source: BrushFor in OnRender, or the glow's brushFor. The
                // glow path passes bigPixels false and never gets here.
                DrawRoundPixels(dc, shape, ((SolidColorBrush)brush).Color, left, top, pixel);
                return;
            case CrosshairPart.Dot:
            {
                var pen = new Pen(brush, shape.Stroke * pixel);
                pen.Freeze();
                // The ring is stroked on a radius half a pixel inside the box edge. A width-5 dot
                // gets radius 2 crosshair pixels, and a stroke of 1 then reaches the box edge.
                double radius = (shape.Width - 1) / 2.0 * pixel;
                dc.DrawEllipse(null, pen, centre, radius, radius);
                return;
            }
            case CrosshairPart.Circle when shape.Round:
                // A round circle is a filled ellipse, not a stroked one.
                dc.DrawEllipse(brush, null, centre, shape.Width * pixel / 2, shape.Height * pixel / 2);
                return;
            case CrosshairPart.Image:
                // The shape's box in WPF units. DrawImage places the raster there, or the
                // missing-image outline.
                DrawImage(dc, shape, new Rect(left + shape.X * pixel, top + shape.Y * pixel,
                    shape.Width * pixel, shape.Height * pixel), showMissing);
                return;
            default:
                dc.DrawRectangle(brush, null,
                    new Rect(left + shape.X * pixel, top + shape.Y * pixel, shape.Width * pixel, shape.Height * pixel));
                break;
        }
    }

    /// <summary>
    ///     The design's premultiplied glow, ready to draw under the shapes, or null
    ///     where the design has no glow or no filled shape. The offset is from the
    ///     crosshair's top-left. Glows are cached per design.
    /// </summary>
    private static (BitmapSource Bitmap, int Left, int Top)? GlowOf(CrosshairDesign design,
        IReadOnlyList<CrosshairShape> shapes, Func<CrosshairShape, Brush> brushFor)
    {
        (int horizontal, int vertical) = design.GlowLook;
        // Outline shapes are left out, so the glow comes only from filled shapes.
        List<CrosshairShape> filled = shapes.Where(s => !s.IsOutline).ToList();
        if (horizontal == 0 || filled.Count == 0) return null;

        // A hit is keyed only by the design; shapes and brushFor are not read on a hit.
        if (Glows.TryGetValue(design, out var cached)) return cached;

        // The image reaches two pixels past the glow on every side.
        int halo = horizontal + 2;
        // The bounds of the filled shapes, grown by halo. With shapes spanning x -3 to 4 and
        // horizontal 4: halo is 6, minX is -9 and width is 4 + 6 + 9 = 19.
        int minX = filled.Min(f => f.X) - halo, minY = filled.Min(f => f.Y) - halo;
        int width = filled.Max(f => f.X + f.Width) + halo - minX;
        int height = filled.Max(f => f.Y + f.Height) + halo - minY;

        var visual = new DrawingVisual();
        using (DrawingContext dc = visual.RenderOpen())
            foreach (CrosshairShape shape in filled)
                DrawShape(dc, shape, brushFor(shape), -minX, -minY, 1, false, false);

        // At 96 DPI one WPF unit is one bitmap pixel. The pixels are copied out as premultiplied
        // BGRA with a stride of 4 bytes per pixel.
        var render = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        render.Render(visual);
        var pixels = new byte[width * height * 4];
        render.CopyPixels(pixels, width * 4, 0);

        // CrosshairGlow.Make's result is wrapped as premultiplied BGRA at the same size and stride
        // as the copied pixels.
        BitmapSource bitmap = Freeze(BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null,
            CrosshairGlow.Make(pixels, width, height, horizontal, vertical), width * 4));
        if (Glows.Count >= MaxGlows) Glows.Clear();
        // The stored offset is minX and minY, which OnRender adds to left and top.
        return Glows[design] = (bitmap, minX, minY);
    }

    /// <summary>One round part, drawn from a cached bitmap that reaches past the part by its stroke and one pixel more.</summary>
    private static void DrawRoundPixels(DrawingContext dc, CrosshairShape shape, Color color,
        double left, double top, double pixel)
    {
        (CrosshairPart Part, int Width, int Height, int Stroke, Color Color) key =
            (shape.Part, shape.Width, shape.Height, shape.Stroke, color);
        if (!RoundPixels.TryGetValue(key, out var art))
        {
            // Clearing happens before the new entry is added, so the cache never holds more than
            // MaxRoundPixels.
            if (RoundPixels.Count >= MaxRoundPixels) RoundPixels.Clear();
            art = MakeRoundPixels(shape, color);
            RoundPixels[key] = art;
        }

        int over = art.Overshoot;
        // The bitmap is larger than the part by over on every side, so it is placed over pixels
        // earlier and stretched over Width + 2 * over pixels. For width 5 and stroke 1, over is 2
        // and the image covers 9 crosshair pixels.
        dc.DrawImage(art.Image, new Rect(left + (shape.X - over) * pixel, top + (shape.Y - over) * pixel,
            (shape.Width + 2 * over) * pixel, (shape.Height + 2 * over) * pixel));
    }

    private static (BitmapSource Image, int Overshoot) MakeRoundPixels(CrosshairShape shape, Color color)
    {
        // The margin leaves room for the stroke and one pixel of antialiased edge around the part.
        int over = shape.Stroke + 1;
        int cellWidth = shape.Width + 2 * over;
        int cellHeight = shape.Height + 2 * over;
        var brush = Freeze(new SolidColorBrush(color));

        var visual = new DrawingVisual();
        using (DrawingContext dc = visual.RenderOpen())
        {
            // The same geometry as the vector path in DrawShape, at one unit per crosshair pixel.
            // The antialiased edge becomes partly transparent pixels that show as blocks when
            // stretched.
            var centre = new Point(over + shape.Width / 2.0, over + shape.Height / 2.0);
            if (shape.Part == CrosshairPart.Dot)
            {
                double radius = (shape.Width - 1) / 2.0;
                dc.DrawEllipse(null, Freeze(new Pen(brush, shape.Stroke)), centre, radius, radius);
            }
            else
                dc.DrawEllipse(brush, null, centre, shape.Width / 2.0, shape.Height / 2.0);
        }

        var image = new RenderTargetBitmap(cellWidth, cellHeight, 96, 96, PixelFormats.Pbgra32);
        image.Render(visual);
        image.Freeze();
        return (image, over);
    }

    private static void DrawImage(DrawingContext dc, CrosshairShape shape, Rect rect, bool showMissing)
    {
        // With no image store, or when Raster gives null, pixels is null and the shape falls to
        // the outline branch below.
        CrosshairPixels? pixels = Images?.Raster(shape.Image, shape.ImageWidth, shape.ImageHeight, shape.Rotation);
        // The raster must match the shape's pixel size exactly before it is drawn.
        if (pixels is not null && pixels.Width == shape.Width && pixels.Height == shape.Height)
        {
            // Image shapes get their alpha as an opacity layer, because they are drawn from a
            // bitmap and take no brush.
            dc.PushOpacity(shape.Alpha);
            dc.DrawImage(Bitmaps.GetValue(pixels, static p => MakeBitmap(p)), rect);
            dc.Pop();
            return;
        }

        // An image that is missing or the wrong size is only outlined, and only
        // where showMissing asks for it.
        if (showMissing) dc.DrawRoundedRectangle(HiddenLineFill, HiddenLinePen, rect, 3, 3);
    }

    /// <summary>
    /// Straight (not premultiplied) BGRA with 4 bytes per pixel. It is frozen so the cached bitmap
    /// can be used by every instance.
    /// </summary>
    private static BitmapSource MakeBitmap(CrosshairPixels pixels) => Freeze(BitmapSource.Create(pixels.Width, pixels.Height,
        96, 96, PixelFormats.Bgra32, null, pixels.ToBgra(), pixels.Width * 4));

    /// <summary>The crosshair's centre point, or (0.5, 0.5) without a design.</summary>
    private (double X, double Y) Middle() => Design is { } design
        ? CrosshairGeometry.Centre(design)
        : (0.5, 0.5);

    private void DrawGrid(DrawingContext dc, double pixel, double left, double top)
    {
        Brush line = GridOnLight ? GridLight : GridDark;
        Brush guide = GridOnLight ? GridLightGuide : GridDarkGuide;
        // From zoom 8 there is a line for every crosshair pixel. Below that, lines are a whole
        // number of crosshair pixels apart, close to 16 units: at zoom 3 the gap is 5 pixels (15
        // units), at zoom 0.5 it is 32 pixels (16 units).
        double step = Zoom >= 8 ? pixel : pixel * Math.Max(1, Math.Round(16 / pixel));

        // Starts at the last grid line at or left of 0, in line with left. With left 96 and step
        // 15 the first line is at -9, and one later line falls on 96.
        for (double x = left - Math.Ceiling(left / step) * step; x <= ActualWidth; x += step)
            dc.DrawRectangle(line, null, new Rect(Math.Round(x), 0, 1, ActualHeight));
        for (double y = top - Math.Ceiling(top / step) * step; y <= ActualHeight; y += step)
            dc.DrawRectangle(line, null, new Rect(0, Math.Round(y), ActualWidth, 1));

        (double middleX, double middleY) = Middle();
        // With a centre above 0, the guide runs through the middle of the pixel column at left (at
        // pixel 8, left + 3.5 rounded). Otherwise it sits on the column's edge. The horizontal
        // guide below follows the same rule.
        dc.DrawRectangle(guide, null, new Rect(middleX > 0 ? Math.Round(left + (pixel - 1) / 2) : Math.Round(left), 0, 1, ActualHeight));
        dc.DrawRectangle(guide, null, new Rect(0, middleY > 0 ? Math.Round(top + (pixel - 1) / 2) : Math.Round(top), ActualWidth, 1));
    }

    private static T Freeze<T>(T freezable) where T : Freezable
    {
        // Frozen freezables cannot be changed and can be shared across threads, which the static
        // brushes, pens and cached bitmaps need.
        freezable.Freeze();
        return freezable;
    }
}
