namespace GarteVia.Core.Crosshair;

/// <summary>
/// The simple face of the crosshair editor.
/// </summary>
/// <remarks>
///   <para>
///   Reads as a small number of rows instead of a ledger of layers: lines, the centre dot, the
///   circle, length, gap, thickness, size, outline, colour. Each row turns all layers of its
///   natural kind as one.
///   </para>
///
///   <para>
///   These helpers are pure and shared, so the logic lives here once and no caller re-derives
///   it. None of them clamp, so the value a user set stays exactly what they set.
///   </para>
/// </remarks>
public static class CrosshairSimple {
    /// <summary>
    /// The one test of what counts as a line; every line read and write goes through it, so a role
    /// added here joins every row at once.
    /// </summary>
    private static bool IsLine(CrosshairLayer l)
        => l.Role is CrosshairRole.TopLine or CrosshairRole.BottomLine or CrosshairRole.LeftLine or CrosshairRole.RightLine;

    /// <summary>All of the lines: the layers in one of the four arm roles.</summary>
    public static IEnumerable<CrosshairLayer> Lines(CrosshairDesign design)
        => design.EffectiveLayers.Where(IsLine);

    /// <summary>The centre dot, or <c>null</c> when this design has never had one.</summary>
    public static CrosshairLayer? Dot(CrosshairDesign design)
        => design.EffectiveLayers.FirstOrDefault(l => l.Role is CrosshairRole.CentreDot);

    /// <summary>The circle, or <c>null</c> when this design has never had one.</summary>
    public static CrosshairLayer? Circle(CrosshairDesign design)
        => design.EffectiveLayers.FirstOrDefault(l => l.Role is CrosshairRole.Circle);

    /// <summary>
    /// True when any arm shows, so a design with just one arm visible still reads as lines on.
    /// </summary>
    public static bool LinesOn(CrosshairDesign design)
        => Lines(design).Any(l => l.Visible);

    public static bool DotOn(CrosshairDesign design)
        => Dot(design) is { Visible: true };

    public static bool CircleOn(CrosshairDesign design)
        => Circle(design) is { Visible: true };

    /// <summary>
    /// The lines' length, in device pixels: the first line, because a design from a template has
    /// four of them, all with one. Shown and set exactly as stored — no clamp, no rounding.
    /// </summary>
    public static int Length(CrosshairDesign design)
        => Lines(design).FirstOrDefault()?.Length ?? 6;

    /// <summary>The lines' gap, in device pixels. See <see cref="Length"/>.</summary>
    public static int Gap(CrosshairDesign design)
        => Lines(design).FirstOrDefault()?.Gap ?? 3;

    /// <summary>
    /// The lines' thickness. When a design has only the circle left, the circle's own thickness —
    /// so the one slider always has a number to show.
    /// </summary>
    public static int Thickness(CrosshairDesign design)
        => Lines(design).FirstOrDefault()?.Thickness ?? Circle(design)?.Thickness ?? 2;

    /// <summary>
    /// Falls back to 2, the size SetDotOn gives a new dot, so the slider shows the value a new dot
    /// would get.
    /// </summary>
    public static int DotSize(CrosshairDesign design)
        => Dot(design)?.Size ?? 2;

    /// <summary>
    /// Falls back to 8, the size SetCircleOn gives a new circle.
    /// </summary>
    public static int CircleSize(CrosshairDesign design)
        => Circle(design)?.Size ?? 8;

    /// <summary>The outline, read off the first visible layer.</summary>
    public static int Outline(CrosshairDesign design)
        => design.EffectiveLayers.FirstOrDefault(l => l.Visible)?.Outline ?? 1;

    /// <summary>
    /// The colour, read off the first visible layer, or else the first layer at all.
    /// </summary>
    public static string Color(CrosshairDesign design)
        => (design.EffectiveLayers.FirstOrDefault(l => l.Visible)
            ?? design.EffectiveLayers.FirstOrDefault())?.Clamped().Color
           ?? "#4ADE80";

    /// <summary>
    /// Every line takes the value, hidden ones included, so an arm turned on later matches the
    /// others.
    /// </summary>
    public static CrosshairDesign SetLength(CrosshairDesign design, int value)
        => Change(design, IsLine, l => l with { Length = value });

    public static CrosshairDesign SetGap(CrosshairDesign design, int value)
        => Change(design, IsLine, l => l with { Gap = value });

    /// <summary>Thickness has one slider for both: the lines <em>and</em> the circle.</summary>
    public static CrosshairDesign SetThickness(CrosshairDesign design, int value)
        => Change(design, l => IsLine(l) || l.Role is CrosshairRole.Circle, l => l with { Thickness = value });

    /// <summary>
    /// Changes nothing when there is no dot; the size is not kept for a dot made later.
    /// </summary>
    public static CrosshairDesign SetDotSize(CrosshairDesign design, int value)
        => Change(design, l => l.Role is CrosshairRole.CentreDot, l => l with { Size = value });

    /// <summary>
    /// Changes nothing when there is no circle, just as SetDotSize.
    /// </summary>
    public static CrosshairDesign SetCircleSize(CrosshairDesign design, int value)
        => Change(design, l => l.Role is CrosshairRole.Circle, l => l with { Size = value });

    /// <summary>The outline is one number for the whole crosshair, dot and circle included.</summary>
    public static CrosshairDesign SetOutline(CrosshairDesign design, int value)
        => Change(design, _ => true, l => l with { Outline = value });

    /// <summary>One colour for the whole crosshair.</summary>
    public static CrosshairDesign SetColor(CrosshairDesign design, string color)
        => Change(design, _ => true, l => l with { Color = color });

    /// <summary>
    /// Lines on or off — all four arms, or just the named ones.
    /// </summary>
    /// <remarks>
    ///   Turning them on where there are none adds the <b>standard</b> four arms. Those carry
    ///   whatever every other layer of this design carries (colour, outline), so the new lines
    ///   look like the rest instead of defaulting to green.
    /// </remarks>
    public static CrosshairDesign SetLinesOn(CrosshairDesign design, bool on,
                                             IReadOnlyCollection<CrosshairArm>? which = null) {
        // Checked here and not left to Change, because Lines and Style read the design first.
        ArgumentNullException.ThrowIfNull(design);

        // The standard arms are added only when the design has no line at all, so a design with
        // even one hidden arm keeps its own arms and merely has them shown.
        if (on && !Lines(design).Any()) {
            // Read before the new arms exist, so they copy the colour and outline of the layers
            // already there.
            var style = Style(design);
            design = design.WithLayers([
                .. CrosshairGeometry.Arms.Select(arm => style with {
                    Kind = CrosshairLayerKind.Line, Role = CrosshairDesign.RoleOf(arm), Direction = arm,
                    Gap = 3, Length = 6, Thickness = 2, X = 0, Y = 0,
                }),
                .. design.EffectiveLayers,
            ]);
        }

        // An empty collection counts the same as none, so asking for no arms in particular still
        // turns on all four.
        IReadOnlyCollection<CrosshairArm> shown = which is { Count: > 0 }
            ? which
            : CrosshairGeometry.Arms;

        // Lines outside the shown arms are hidden, not left as they were; with "which" null or
        // empty all four arms show, and "off" hides every line whatever "which" holds.
        return Change(design, IsLine, l => l with { Visible = on && shown.Contains(l.Direction) });
    }

    /// <summary>
    /// Whether there are lines and all of them sit turned 45°.
    /// </summary>
    public static bool IsDiagonal(CrosshairDesign design)
        => Lines(design).Any() && Lines(design).All(l => l.Clamped().Rotation == 45);

    /// <summary>
    /// Turn the lines 45°, or back to 0.
    /// </summary>
    public static CrosshairDesign SetDiagonal(CrosshairDesign design, bool on)
        => Change(design, IsLine, l => l with { Rotation = on ? 45 : 0 });

    /// <summary>The dot, on or off.</summary>
    public static CrosshairDesign SetDotOn(CrosshairDesign design, bool on)
        => SetRoleOn(design, CrosshairRole.CentreDot, on,
            look => look with { Kind = CrosshairLayerKind.Dot, Size = 2 });

    /// <summary>The circle, on or off.</summary>
    public static CrosshairDesign SetCircleOn(CrosshairDesign design, bool on)
        => SetRoleOn(design, CrosshairRole.Circle, on,
            look => look with { Kind = CrosshairLayerKind.Circle, Size = 8, Thickness = Thickness(design) });

    /// <summary>
    /// One role, dot or circle, switched on or off. Created on demand from the design's own
    /// colour and outline when the design has never had one.
    /// </summary>
    private static CrosshairDesign SetRoleOn(CrosshairDesign design, CrosshairRole role, bool on,
                                             Func<CrosshairLayer, CrosshairLayer> make) {
        // Checked before the design's layers are read, so a null design fails at once.
        ArgumentNullException.ThrowIfNull(design);

        // An existing dot or circle is only shown or hidden, never rebuilt, so its size and
        // thickness survive a toggle.
        if (design.EffectiveLayers.Any(l => l.Role == role))
            return Change(design, l => l.Role == role, l => l with { Visible = on });

        // A circle or dot that is not wanted is not created, so "off" never grows a crosshair.
        if (!on) return design;

        // The new layer goes after the existing ones, so reads that take the first visible layer
        // still see the older layers first.
        return design.WithLayers([
            ..design.EffectiveLayers,
            make(Style(design)) with { Role = role, X = 0, Y = 0, Visible = true },
        ]);
    }

    /// <summary>
    /// The look a new layer starts from — the design's own colour and outline, so a dot or circle
    /// the person adds cannot land in a different colour than the lines around it.
    /// </summary>
    private static CrosshairLayer Style(CrosshairDesign design)
        => new() { Color = Color(design), Outline = Outline(design) };

    /// <summary>
    /// Every layer <paramref name="which"/> matches, <paramref name="change"/>d; the rest untouched.
    /// </summary>
    private static CrosshairDesign Change(CrosshairDesign design,
                                          Func<CrosshairLayer, bool> which,
                                          Func<CrosshairLayer, CrosshairLayer> change) {
        ArgumentNullException.ThrowIfNull(design);
        // Layers keep their order, and ones that do not match go back as the same instances.
        return design.WithLayers(design.EffectiveLayers.Select(l => which(l) ? change(l) : l));
    }
}
