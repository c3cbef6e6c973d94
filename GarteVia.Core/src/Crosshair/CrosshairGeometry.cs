using System;
using System.Collections.Generic;
using System.Linq;

namespace GarteVia.Core.Crosshair
{
    /// <summary>
    /// How the crosshair's shapes sit on the integer pixel grid. Each layer becomes
    /// rectangles with integer edges, or a circle given by its box and stroke. The sizes,
    /// reach and middles of a design are worked out from those shapes.
    /// </summary>
    public static class CrosshairGeometry
    {
        /// <summary>The largest side a window is made with.</summary>
        public const int MaxWindowSide = 640;

        /// <summary>
        /// The shapes of the design's visible layers, in order. All the outlines come
        /// before any body, so no layer's edging covers another layer's body.
        /// </summary>
        public static IReadOnlyList<CrosshairShape> Shapes(CrosshairDesign design)
        {
            // Layers are read from the clamped copy, so every size below is already within its
            // allowed range.
            ArgumentNullException.ThrowIfNull(design);
            var layers = design.Clamped().Layers;
            var edging = new List<CrosshairShape>();
            var body = new List<CrosshairShape>();
            for (int i = 0; i < layers.Count; i++)
            {
                // Hidden layers add nothing, but the index i still counts them, so Layer keeps the
                // layer's place in the full list.
                if (!layers[i].Visible) continue;
                double alpha = layers[i].Opacity / 100.0;
                // Every shape takes its layer's colour and opacity, with opacity read as a
                // percentage, so 60 becomes an alpha of 0.6.
                List<CrosshairShape> shapes = [.. LayerShapes(layers[i]).Select(s => s with { Rgb = layers[i].Rgb, Alpha = alpha, Layer = i })];
                body.AddRange(shapes);
                // Image layers never get an outline; every other kind with a positive outline gets
                // one edging shape per body shape.
                if (layers[i].Outline > 0 && layers[i].Kind != CrosshairLayerKind.Image)
                {
                    int outline = layers[i].Outline;
                    // A box grows by the outline on every side, so a 3 by 1 bar with outline 1
                    // becomes 5 by 3. A ring keeps its box and widens its stroke by the outline on
                    // both sides.
                    edging.AddRange(shapes.Select(s =>
                        s.Part != CrosshairPart.Circle
                            ? s with { IsOutline = true, X = s.X - outline, Y = s.Y - outline,
                                       Width = s.Width + 2 * outline, Height = s.Height + 2 * outline }
                            : s with { IsOutline = true, Stroke = s.Stroke + 2 * outline }));
                }
            }
            // Edging goes first so that a later body is drawn over any outline that reaches into
            // it.
            return [.. edging, .. body];
        }

        /// <summary>The arms of the X.</summary>
        public static IReadOnlyList<CrosshairArm> Arms { get; } = [CrosshairArm.Right, CrosshairArm.Left, CrosshairArm.Bottom, CrosshairArm.Top];

        /// <summary>
        /// The first shape of the layer that plays the given arm's role.
        /// Returns null when the design has no such layer.
        /// </summary>
        public static CrosshairShape ArmBox(CrosshairDesign design, CrosshairArm arm)
        {
            ArgumentNullException.ThrowIfNull(design);
            // Only the first layer with the arm's role is used, and only the first shape it makes.
            CrosshairLayer? layer = design.Clamped().Layers.FirstOrDefault(l => l.Role == CrosshairDesign.RoleOf(arm));
            return layer == null
                ? null
                : LayerShapes(layer)[0];
        }

        /// <summary>Each layer's own bounding box.</summary>
        public static IReadOnlyList<CrosshairBox> LayerBoxes(CrosshairDesign design)
        {
            ArgumentNullException.ThrowIfNull(design);
            // Boxes line up with the clamped layers, hidden ones included.
            return [.. design.Clamped().Layers.Select(l => Bounds([.. LayerShapes(l)]))];
        }

        /// <summary>
        /// The shapes one layer makes on the pixel grid, moved to the layer's own place in
        /// the design's space.
        /// </summary>
        public static IReadOnlyList<CrosshairShape> LayerShapes(CrosshairLayer layer)
        {
            ArgumentNullException.ThrowIfNull(layer);
            CrosshairLayer l = layer.Clamped();
            IEnumerable<CrosshairShape> made = l.Kind switch
            {
                CrosshairLayerKind.Line => Turned([Line(l)], l.Rotation, Middle(l.Thickness), Middle(l.Thickness)),
                CrosshairLayerKind.Dot => [Dot(l)],
                CrosshairLayerKind.Circle => [new CrosshairShape(CrosshairPart.Circle, false, -l.Size, -l.Size, 2 * l.Size + 1, 2 * l.Size + 1, l.Thickness, false)],
                CrosshairLayerKind.Rectangle => Rectangle(l),
                CrosshairLayerKind.Image => [ImageShape(l)],
                CrosshairLayerKind.Text => TextShapes(l),
                _ => TurnedChevron(l)
            };
            // Shapes are made around the origin and only then moved by the layer's X and Y, so
            // rotation always turns about the layer's own middle.
            return [.. made.Select(s => s with { X = s.X + l.X, Y = s.Y + l.Y })];
        }

        /// <summary>One arm: a bar standing off the centre by the gap, on the side the layer points to.</summary>
        private static CrosshairShape Line(CrosshairLayer l)
        {
            // The right and bottom arms start at Gap + 1. The left and top arms end at -Gap, one
            // further out when thickness is even. With gap 2 and length 4, an odd thickness covers
            // pixels 3..6 and -6..-3 around pixel 0. An even thickness covers 3..6 and -7..-4,
            // mirrored about the line between -1 and 0.
            int gap = l.Gap + 1, toward = -l.Gap - l.Length - (l.Thickness % 2 == 0 ? 1 : 0), offset = Start(l.Thickness);
            return l.Direction switch
            {
                CrosshairArm.Right => new CrosshairShape(CrosshairPart.Line, false, gap, offset, l.Length, l.Thickness),
                CrosshairArm.Left => new CrosshairShape(CrosshairPart.Line, false, toward, offset, l.Length, l.Thickness),
                CrosshairArm.Bottom => new CrosshairShape(CrosshairPart.Line, false, offset, gap, l.Thickness, l.Length),
                _ => new CrosshairShape(CrosshairPart.Line, false, offset, toward, l.Thickness, l.Length)
            };
        }

        /// <summary>Where a run of the given size starts so it sits centred on zero.</summary>
        public static int Start(int size) => -(size / 2);

        /// <summary>The image, its box turned <see cref="CrosshairLayer.Rotation"/> degrees.</summary>
        private static CrosshairShape ImageShape(CrosshairLayer l)
        {
            (int width, int height) = ImageBox(l.Length, l.Height, l.Rotation);
            return new CrosshairShape(CrosshairPart.Image, false, Start(width), Start(height), width, height)
            {
                Image = l.Image,
                ImageWidth = l.Length,
                ImageHeight = l.Height,
                Rotation = l.Rotation
            };
        }

        /// <summary>The size of a box once its image is rotated, clockwise, then into whole pixels.</summary>
        public static (int Width, int Height) ImageBox(int width, int height, int rotation)
        {
            // Any whole number of degrees, negative ones included, is brought into 0..359, so -90
            // becomes 270.
            int turn = (rotation % 360 + 360) % 360;
            if (turn % 90 == 0)
            {
                return turn % 180 == 0 ? (width, height) : (height, width);
            }
            double radians = turn * Math.PI / 180;
            // The tiny 1e-9 stops rounding error from pushing an exact whole side up to the next
            // pixel when Ceiling is applied.
            double cos = Math.Abs(Math.Cos(radians)), sin = Math.Abs(Math.Sin(radians)), exactAcross = width * cos + height * sin - 1e-9, exactDown = width * sin + height * cos - 1e-9;
            int across = (int)Math.Ceiling(exactAcross), down = (int)Math.Ceiling(exactDown);
            // Kept to the same oddness as the image's own sides, so the shape's middle falls together with the layer's own rather than a pixel off it.
            return (across + ((across - width) % 2 == 0 ? 0 : 1), down + ((down - height) % 2 == 0 ? 0 : 1));
        }

        private static CrosshairShape Dot(CrosshairLayer l)
        {
            int start = Start(l.Size);
            return new CrosshairShape(CrosshairPart.Dot, false, start, start, l.Size, l.Size, 0, l.Size >= 3);
        }

        /// <summary>The rectangle, filled, or hollowed to a frame of the layer's thickness when that leaves room inside.</summary>
        private static IEnumerable<CrosshairShape> Rectangle(CrosshairLayer l)
        {
            int width = l.Length, height = l.Height, thickness = l.Thickness, across = height, down = width;
            // A quarter or three-quarter turn just swaps the sides, so no pixel testing is needed.
            if (l.Rotation % 180 == 90)
            {
                (down, across) = (across, down);
            }
            int left = Start(down), top = Start(across);
            // A frame is made only when the two borders leave at least one pixel between them.
            // Otherwise, or with thickness 0, the rectangle is filled. The top and bottom bars
            // take the full width, and the side bars fill only the height between them.
            IReadOnlyList<CrosshairShape> made = thickness != 0 && 2 * thickness < Math.Min(down, across)
                ?
                [
                    new(CrosshairPart.Line, false, left, top, down, thickness),
                    new(CrosshairPart.Line, false, left, top + across - thickness, down, thickness),
                    new(CrosshairPart.Line, false, left, top + thickness, thickness, across - 2 * thickness),
                    new(CrosshairPart.Line, false, left + down - thickness, top + thickness, thickness, across - 2 * thickness)
                ]
                : [new(CrosshairPart.Line, false, left, top, down, across)];
            return l.Rotation % 90 == 0 ? made : Turned(made, l.Rotation, Middle(down), Middle(across));
        }

        /// <summary>Where the middle falls: half a pixel in when the size is odd.</summary>
        private static double Middle(int size) => size % 2 != 0 ? 0.5 : 0;

        /// <summary>Each run of the text's dot-matrix, scaled up by the layer's size.</summary>
        private static IEnumerable<CrosshairShape> TextShapes(CrosshairLayer l)
        {
            // Text defaults to "GG" when none is set. Glyphs are 7 rows tall before scaling by
            // Size.
            string text = l.Text ?? "GG";
            int s = l.Size, x = Start(CrosshairFont.WidthOf(text) * s), y = Start(7 * s);
            return CrosshairFont.Runs(text).Select(r => new CrosshairShape(CrosshairPart.Line, false, x + r.X * s, y + r.Y * s, r.Width * s, s));
        }

        /// <summary>
        /// The boxes turned as a whole about a pivot. By quarter turns each box stays a box.
        ///
        /// At other angles each pixel's middle is tested, and each row of the pixels inside
        /// runs off as one rectangle rather than one a pixel wide.
        /// </summary>
        public static IReadOnlyList<CrosshairShape> Turned(IReadOnlyList<CrosshairShape> boxes, int degrees, double pivotX, double pivotY)
        {
            ArgumentNullException.ThrowIfNull(boxes);
            int turn = (degrees % 360 + 360) % 360;
            if (turn == 0 || boxes.Count == 0)
            {
                return boxes;
            }
            double radians = turn * Math.PI / 180;
            // Rounding to 12 places makes quarter turns give exact 0 and ±1, so the boxes land on
            // whole pixels.
            double cos = Math.Round(Math.Cos(radians), 12), sin = Math.Round(Math.Sin(radians), 12);
            (double, double) Forward(double x, double y) => (pivotX + (x - pivotX) * cos - (y - pivotY) * sin, pivotY + (x - pivotX) * sin + (y - pivotY) * cos);
            (double, double) Backward(double x, double y) => (pivotX + (x - pivotX) * cos + (y - pivotY) * sin, pivotY - (x - pivotX) * sin + (y - pivotY) * cos);
            if (turn % 90 == 0)
            {
                return [.. boxes.Select(b =>
                {
                    (double ax, double ay) = Forward(b.X, b.Y);
                    (double bx, double by) = Forward(b.X + b.Width, b.Y + b.Height);
                    int x = (int)Math.Round(Math.Min(ax, bx)), y = (int)Math.Round(Math.Min(ay, by));
                    return b with { X = x, Y = y, Width = (int)Math.Round(Math.Max(ax, bx)) - x, Height = (int)Math.Round(Math.Max(ay, by)) - y };
                })];
            }
            // These bounds enclose all four turned corners of every box, so the scan below covers
            // every pixel that can be inside.
            double left = double.MaxValue, top = double.MaxValue, right = double.MinValue, bottom = double.MinValue;
            foreach (CrosshairShape b in boxes)
            {
                foreach ((int, int) c in new[] { (b.X, b.Y), (b.X + b.Width, b.Y), (b.X, b.Y + b.Height), (b.X + b.Width, b.Y + b.Height) })
                {
                    (double x, double y) = Forward(c.Item1, c.Item2);
                    left = Math.Min(left, x);
                    top = Math.Min(top, y);
                    right = Math.Max(right, x);
                    bottom = Math.Max(bottom, y);
                }
            }
            // Every run copies the first box's part and flags, so all boxes passed in are treated
            // as one kind.
            CrosshairShape template = boxes[0];
            List<CrosshairShape> made = [];
            for (int y = (int)Math.Floor(top) - 1; y <= (int)Math.Ceiling(bottom); y++)
            {
                int start = int.MinValue;
                // The column scan goes one pixel past the right edge. That pixel is always
                // outside, so a run touching the edge still gets closed and added.
                for (int x = (int)Math.Floor(left) - 1; x <= (int)Math.Ceiling(right) + 1; x++)
                {
                    (double ux, double uy) = Backward(x + 0.5, y + 0.5);
                    // The test is half-open, taking the left and top edges and leaving out the
                    // right and bottom ones, so a pixel middle on a shared edge falls in exactly
                    // one box.
                    bool inside = boxes.Any(b => ux >= b.X - 1e-9 && ux < b.X + b.Width - 1e-9 && uy >= b.Y - 1e-9 && uy < b.Y + b.Height - 1e-9);
                    if (inside && start == int.MinValue)
                    {
                        start = x;
                    }
                    else if (!inside && start != int.MinValue)
                    {
                        made.Add(template with { X = start, Y = y, Width = x - start, Height = 1 });
                        start = int.MinValue;
                    }
                }
            }
            return made;
        }

        /// <summary>
        /// The chevron starts with one square at its tip, nearest the centre.
        /// Each step further out adds a pair of squares along both diagonals.
        /// The shapes are then turned the way the layer points.
        /// </summary>
        private static IEnumerable<CrosshairShape> Chevron(CrosshairLayer l)
        {
            int width = l.Thickness;
            // start is half the width, so the tip square at -start sits centred across the axis,
            // as in Start.
            int start = -Start(width);
            int gap = l.Gap + 1;
            List<CrosshairShape> shapes = [new CrosshairShape(CrosshairPart.Line, false, -start, gap, width, width)];
            // Length counts squares per side, tip included. Length 3 gives 1 + 2 × 2 = 5 squares.
            for (int i = 1; i < l.Length; i++)
            {
                shapes.Add(new CrosshairShape(CrosshairPart.Line, false, -i - start, gap + i, width, width));
                shapes.Add(new CrosshairShape(CrosshairPart.Line, false, i - start, gap + i, width, width));
            }
            // twice is 1 for an odd width, whose middle is half a pixel in, and 0 for an even one.
            int twice = width % 2 != 0 ? 1 : 0;
            return shapes.Select(s => Turn(s, l.Direction, twice));
        }

        /// <summary>
        /// The chevron at any angle. By quarter turns its squares are turned whole.
        /// At other angles two straight bars are turned into place, then turned the way it points.
        /// </summary>
        private static IReadOnlyList<CrosshairShape> TurnedChevron(CrosshairLayer l)
        {
            int turn = (l.Rotation % 360 + 360) % 360, width = l.Thickness;
            double middle = Middle(width);
            if (turn % 90 == 0)
            {
                return Turned([.. Chevron(l)], turn, middle, middle);
            }
            // along is the gap, measured to the bar's middle, projected onto a diagonal, so the
            // tip keeps the same distance from the centre once turned 45 degrees.
            double along = (l.Gap + 1 + width / 2.0 - middle) / Math.Sqrt(2);
            int start = (int)Math.Round(middle - along - width / 2.0);
            int gap = (int)Math.Round(middle + along - width / 2.0);
            // The arm's length along the diagonal. Length 4 gives 3 × 1.414 ≈ 4.24, which rounds
            // to 4.
            int diagonal = (int)Math.Round((l.Length - 1) * Math.Sqrt(2));
            IReadOnlyList<CrosshairShape> straight =
            [
                new(CrosshairPart.Line, false, start, gap, width, diagonal + width),
                new(CrosshairPart.Line, false, start - diagonal, gap, diagonal, width)
            ];
            int twice = width % 2 != 0 ? 1 : 0;
            // The bars are laid along the axes, so they are first turned 45 degrees less than
            // asked, which puts them on the diagonals.
            return [.. Turned(straight, turn - 45, middle, middle).Select(s => Turn(s, l.Direction, twice))];
        }

        /// <summary>Turns a shape made for the bottom arm so it points to the given side instead, <paramref name="twice"/> being twice where the middle falls.</summary>
        private static CrosshairShape Turn(CrosshairShape s, CrosshairArm side, int twice) => side switch
        {
            CrosshairArm.Top => s with { X = twice - s.X - s.Width, Y = twice - s.Y - s.Height },
            CrosshairArm.Left => s with { X = twice - s.Y - s.Height, Y = s.X, Width = s.Height, Height = s.Width },
            CrosshairArm.Right => s with { X = s.Y, Y = twice - s.X - s.Width, Width = s.Height, Height = s.Width },
            _ => s
        };

        private static CrosshairBox Bounds(IReadOnlyList<CrosshairShape> shapes)
        {
            double left = double.MaxValue, top = double.MaxValue, right = double.MinValue, bottom = double.MinValue;
            foreach (CrosshairShape s in shapes)
            {
                (double x1, double y1, double x2, double y2) = Edges(s);
                left = Math.Min(left, x1);
                top = Math.Min(top, y1);
                right = Math.Max(right, x2);
                bottom = Math.Max(bottom, y2);
            }
            // The width is measured from the floored left edge, so a ring's fractional edges widen
            // the box to whole pixels.
            return new CrosshairBox((int)Math.Floor(left), (int)Math.Floor(top), (int)Math.Ceiling(right - Math.Floor(left)), (int)Math.Ceiling(bottom - Math.Floor(top)));
        }

        /// <summary>Where a shape's own edges are, which for a circle is a ring rather than its box.</summary>
        private static (double x1, double y1, double x2, double y2) Edges(CrosshairShape s)
        {
            if (s.Part != CrosshairPart.Circle)
            {
                return (s.X, s.Y, s.X + s.Width, s.Y + s.Height);
            }
            // A circle box of 2 × Size + 1 with stroke 2 gives radius Size + 1, which counts half
            // the stroke past the centre line.
            double radius = (s.Width - 1) / 2.0 + s.Stroke / 2.0;
            double centreX = s.X + s.Width / 2.0, centreY = s.Y + s.Height / 2.0;
            return (centreX - radius, centreY - radius, centreX + radius, centreY + radius);
        }

        /// <summary>The picture's own size, in pixels, over the shapes' own bounds.</summary>
        public static (int Width, int Height) Size(CrosshairDesign design)
        {
            IReadOnlyList<CrosshairShape> shapes = Shapes(design);
            if (shapes.Count == 0)
            {
                return (0, 0);
            }
            double left = double.MaxValue, top = double.MaxValue, right = double.MinValue, bottom = double.MinValue;
            foreach (CrosshairShape s in shapes)
            {
                (double x1, double y1, double x2, double y2) = Edges(s);
                left = Math.Min(left, x1);
                top = Math.Min(top, y1);
                right = Math.Max(right, x2);
                bottom = Math.Max(bottom, y2);
            }
            // Unlike Bounds, this rounds the span instead of flooring and ceiling the edges.
            return ((int)Math.Round(right - left), (int)Math.Round(bottom - top));
        }

        /// <summary>How far the picture reaches out, each way, from the centre.</summary>
        public static int Reach(CrosshairDesign design)
        {
            // Each shape's farthest edge from the origin on either axis, whichever side it lies.
            return Shapes(design).Select(s => s.Part == CrosshairPart.Circle
                    // Out to the ring's far edge, past its stroke, plus one pixel.
                    ? Math.Max(Math.Abs(s.X + (s.Width - 1) / 2), Math.Abs(s.Y + (s.Height - 1) / 2)) + (s.Width - 1) / 2 + (s.Stroke + 1) / 2 + 1
                    : Math.Max(Math.Max(-s.X, s.X + s.Width), Math.Max(-s.Y, s.Y + s.Height)))
                .DefaultIfEmpty().Max();
        }

        /// <summary>
        /// The place in the design's space that belongs at the middle of the screen. It is on a pixel
        /// when a size is odd and between pixels when it is even. The size is taken from the first
        /// visible line, dot, chevron, rectangle or image.
        /// </summary>
        public static (double X, double Y) Centre(CrosshairDesign design)
        {
            ArgumentNullException.ThrowIfNull(design);
            List<CrosshairLayer> layers = design.Clamped().Layers.Where(l => l.Visible).ToList();
            static double Of(int size) => size % 2 != 0 ? 0.5 : 0;
            // Kinds are tried in this fixed order, so a line decides the centre even when a dot is
            // listed first.
            foreach (CrosshairLayerKind kind in new[] { CrosshairLayerKind.Line, CrosshairLayerKind.Dot, CrosshairLayerKind.Chevron, CrosshairLayerKind.Rectangle, CrosshairLayerKind.Image })
            {
                CrosshairLayer layer = layers.FirstOrDefault(l => l.Kind == kind);
                if (layer != null)
                {
                    return kind switch
                    {
                        CrosshairLayerKind.Line or CrosshairLayerKind.Chevron => (Of(layer.Thickness), Of(layer.Thickness)),
                        CrosshairLayerKind.Dot => (Of(layer.Size), Of(layer.Size)),
                        CrosshairLayerKind.Rectangle => layer.Rotation % 180 == 90 ? (Of(layer.Height), Of(layer.Length)) : (Of(layer.Length), Of(layer.Height)),
                        _ => ImageBox(layer.Length, layer.Height, layer.Rotation) is var b ? (Of(b.Width), Of(b.Height)) : (0, 0)
                    };
                }
            }
            // With none of those, the middle falls on a pixel.
            return (0.5, 0.5);
        }

        /// <summary>
        /// The farthest any design can reach from the centre. The window's side is laid
        /// out around this value.
        /// </summary>
        public static int MaxReach { get; } = 30 + new[] { 54, 54, 39, 24, ImageBox(72, 72, 45).Width / 2 + 1, (int)Math.Ceiling(40 * Math.Sqrt(2) / 2) + 1 + 3, 40 }.Max() + 16;

        /// <summary>The window's side at <paramref name="scale"/>: big enough for the most a crosshair can reach.</summary>
        public static int WindowSide(int scale) => 2 * (MaxReach * Math.Clamp(scale, 1, CrosshairSettings.MaxScale) + 8);
    }
}
