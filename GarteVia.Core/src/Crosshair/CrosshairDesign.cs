/*
 * Describes one crosshair in either of two forms: flat properties (length, gap, thickness, arm
 * flags, dot, circle, colour) or an explicit list of layers. EffectiveLayers joins the two forms.
 * Explicit Layers win; otherwise FromSimple builds four arm lines, a circle and a dot from the
 * flat properties. Clamped caps the layer count and values, then writes flat properties derived
 * from those layers back, so both views agree. Equality and hashing compare only clamped layers,
 * see-through and glow look, so designs that draw alike compare equal even when their flat fields
 * differ.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace GarteVia.Core.Crosshair;

/// <summary>The shape of one crosshair.</summary>
public sealed record CrosshairDesign
{
    public const int DefaultGlowStrength = 70;

    /// <summary>
    /// A design never keeps more layers than this. A handful is plenty and a thousand would let a
    /// shared design turn every frame into an unbounded amount of drawing.
    /// </summary>
    public const int MaxLayers = 16;

    /// <summary>
    /// Inclusive bounds that Clamped, Opacity and GlowLook pass to Math.Clamp for the flat
    /// properties.
    /// </summary>
    public static class Limits
    {
        public const int MaxLength = 30;
        public const int MaxGap = 20;
        public const int MinThickness = 1;
        public const int MaxThickness = 10;
        public const int MaxOutline = 3;
        public const int MaxDot = 10;
        public const int MaxCircle = 30;
        public const int MaxSeeThrough = 90;
        public const int MaxGlow = 8;
        public const int MinGlowStrength = 10;
        public const int MaxGlowStrength = 100;
    }

    public int Length { get; init; } = 6;
    public int Gap { get; init; } = 3;
    public int Thickness { get; init; } = 2;
    public int Outline { get; init; } = 1;
    public int Dot { get; init; }
    public int Circle { get; init; }

    public bool TopLine { get; init; } = true;
    public bool RightLine { get; init; } = true;
    public bool LeftLine { get; init; } = true;
    public bool BottomLine { get; init; } = true;

    public int SeeThrough { get; init; }
    public string Color { get; init; } = "#4ADE80";

    /// <summary>
    /// Null means the flat properties describe the design; otherwise this list replaces them
    /// entirely in EffectiveLayers.
    /// </summary>
    public IReadOnlyList<CrosshairLayer>? Layers { get; init; }
    public int Glow { get; init; }

    public int GlowStrength { get; init; } = DefaultGlowStrength;
    /// <summary>
    /// When Layers is null, this builds a fresh list on every read.
    /// </summary>
    public IReadOnlyList<CrosshairLayer> EffectiveLayers => Layers ?? FromSimple();
    public bool IsVisible => EffectiveLayers.Any(l => l.Visible);
    /// <summary>
    /// See-through is clamped first: 150 becomes 90, giving 0.1; -5 becomes 0, giving 1.0.
    /// </summary>
    public double Opacity => 1 - Math.Clamp(SeeThrough, 0, Limits.MaxSeeThrough) / 100.0;
    /// <summary>
    /// Takes the colour of the first visible non-image layer, falling back to the parsed Color,
    /// then to 0x4ADE80.
    /// </summary>
    public uint Rgb => EffectiveLayers.FirstOrDefault(l => l.Visible && l.Kind != CrosshairLayerKind.Image)?.Rgb
        ?? (TryParseColor(Color, out var color) ? color : 0x4ADE80);
    /// <summary>
    /// Only the first layer with the arm's role counts; an arm with no such layer reports false.
    /// </summary>
    public bool Shows(CrosshairArm arm)
        => EffectiveLayers.FirstOrDefault(l => l.Role == RoleOf(arm))?.Visible is true;
    /// <summary>
    /// The flat form toggles one bool; the layered form sets Visible on every layer with that arm's
    /// role. Any arm value not listed acts as Top.
    /// </summary>
    public CrosshairDesign WithArm(CrosshairArm arm, bool shown)
        => Layers is null
            ? arm switch
            {
                CrosshairArm.Right => this with { RightLine = shown },
                CrosshairArm.Left => this with { LeftLine = shown },
                CrosshairArm.Bottom => this with { BottomLine = shown },
                _ => this with { TopLine = shown },
            }
            : WithLayers(Layers.Select(l => l.Role == RoleOf(arm) ? l with { Visible = shown } : l));

    public CrosshairDesign WithLayers(IEnumerable<CrosshairLayer> layers)
        => this with { Layers = [.. layers] };

    public static CrosshairRole RoleOf(CrosshairArm arm) => arm switch
    {
        CrosshairArm.Right => CrosshairRole.RightLine,
        CrosshairArm.Left => CrosshairRole.LeftLine,
        CrosshairArm.Bottom => CrosshairRole.BottomLine,
        _ => CrosshairRole.TopLine,
    };

    public CrosshairDesign Clamped()
    {
        // Layers past MaxLayers are dropped before each layer is clamped.
        var layers = EffectiveLayers.Take(MaxLayers).Select(l => l.Clamped()).ToList();
        // Arm lines are line layers whose role lies in the enum range TopLine..BottomLine.
        var lines = layers.Where(l => l.Kind == CrosshairLayerKind.Line
            && l.Role is >= CrosshairRole.TopLine and <= CrosshairRole.BottomLine).ToList();
        var line = lines.FirstOrDefault();
        var dot = RoleLayer(CrosshairRole.CentreDot, layers);
        var circle = RoleLayer(CrosshairRole.Circle, layers);
        var colored = layers.Where(l => l.Kind != CrosshairLayerKind.Image).ToList();
        // The first visible coloured layer, or the first coloured one if none is visible, supplies
        // Outline and Color.
        var styleLayer = colored.FirstOrDefault(l => l.Visible) ?? colored.FirstOrDefault();
        // With no visible arm line, all four arm flags come out true while Length comes out 0, so
        // the flat view hides the arms by length.
        bool noLines = !lines.Any(l => l.Visible);
        static CrosshairLayer? RoleLayer(CrosshairRole role, List<CrosshairLayer> from)
            => from.FirstOrDefault(l => l.Role == role);
        bool Shown(CrosshairRole role) => noLines || RoleLayer(role, layers)?.Visible is true;
        // Gap and Thickness prefer the first arm line, Thickness then the circle, and only then
        // the clamped flat value. Dot and Circle are 0 unless their layer is visible.
        return this with
        {
            Layers = layers,
            SeeThrough = Math.Clamp(SeeThrough, 0, Limits.MaxSeeThrough),
            Glow = Math.Clamp(Glow, 0, Limits.MaxGlow),
            GlowStrength = Math.Clamp(GlowStrength, Limits.MinGlowStrength, Limits.MaxGlowStrength),
            Length = lines.Any(l => l.Visible) ? line?.Length ?? 0 : 0,
            Gap = line?.Gap ?? Math.Clamp(Gap, 0, Limits.MaxGap),
            Thickness = line?.Thickness ?? circle?.Thickness
                ?? Math.Clamp(Thickness, Limits.MinThickness, Limits.MaxThickness),
            Outline = styleLayer?.Outline ?? Math.Clamp(Outline, 0, Limits.MaxOutline),
            Dot = dot?.Visible is true ? dot.Size : 0,
            Circle = circle?.Visible is true ? circle.Size : 0,
            TopLine = Shown(CrosshairRole.TopLine),
            RightLine = Shown(CrosshairRole.RightLine),
            LeftLine = Shown(CrosshairRole.LeftLine),
            BottomLine = Shown(CrosshairRole.BottomLine),
            Color = styleLayer?.Color ?? FormatColor(TryParseColor(Color, out var c) ? c : 0x4ADE80),
        };
    }
    private IReadOnlyList<CrosshairLayer> FromSimple()
    {
        // The colour is normalised to #RRGGBB, and unparsable text falls back to the default
        // green.
        string color = FormatColor(TryParseColor(Color, out var value) ? value : 0x4ADE80);
        // A Length of 0 or less hides every arm. Hidden arms still get length 6, so turning them
        // on gives a usable size.
        bool lines = Length > 0;
        CrosshairLayer Line(CrosshairArm arm, bool shown) => new()
        {
            Kind = CrosshairLayerKind.Line,
            Role = RoleOf(arm),
            Direction = arm,
            Visible = lines && shown,
            Gap = Gap,
            Length = lines ? Length : 6,
            Thickness = Thickness,
            Outline = Outline,
            Color = color,
        };
        // Order matters: Equals compares layers in sequence, and Rgb and Shows take the first
        // match.
        return
        [
            Line(CrosshairArm.Right, RightLine),
            Line(CrosshairArm.Left, LeftLine),
            Line(CrosshairArm.Bottom, BottomLine),
            Line(CrosshairArm.Top, TopLine),
            new CrosshairLayer
            {
                Kind = CrosshairLayerKind.Circle,
                Role = CrosshairRole.Circle,
                Visible = Circle > 0,
                Size = Circle > 0 ? Circle : 8,
                Thickness = Thickness,
                Outline = Outline,
                Color = color,
            },
            new CrosshairLayer
            {
                Kind = CrosshairLayerKind.Dot,
                Role = CrosshairRole.CentreDot,
                Visible = Dot > 0,
                Size = Dot > 0 ? Dot : 2,
                Outline = Outline,
                Color = color,
            },
        ];
    }

    public (int Count, int Strength) GlowLook
    {
        get
        {
            // With glow at 0, strength is reported as 0 too, so strength differences do not affect
            // equality while glow is off.
            int count = Math.Clamp(Glow, 0, Limits.MaxGlow);
            return count <= 0 ? (0, 0) : (count, Math.Clamp(GlowStrength, Limits.MinGlowStrength, Limits.MaxGlowStrength));
        }
    }

    /// <summary>
    /// SeeThrough is compared clamped, so 95 and 200 are equal. Color and flat line fields count
    /// only through the layers they produce.
    /// </summary>
    public bool Equals(CrosshairDesign? other)
        => other is not null
            && Math.Clamp(SeeThrough, 0, Limits.MaxSeeThrough) == Math.Clamp(other.SeeThrough, 0, Limits.MaxSeeThrough)
            && GlowLook == other.GlowLook
            && EffectiveLayers.Select(l => l.Clamped()).SequenceEqual(other.EffectiveLayers.Select(l => l.Clamped()));

    /// <summary>
    /// Hashes the same clamped values that Equals compares, keeping equal designs' hashes equal.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Math.Clamp(SeeThrough, 0, Limits.MaxSeeThrough));
        hash.Add(GlowLook);
        foreach (var layer in EffectiveLayers)
            hash.Add(layer.Clamped());
        return hash.ToHashCode();
    }

    public static bool TryParseColor(string? text, out uint rgb)
    {
        rgb = 0;
        // Surrounding spaces and leading '#' are removed. Three-digit shorthand doubles each
        // digit, so "#abc" becomes "aabbcc".
        string hex = text?.Trim().TrimStart('#') ?? string.Empty;
        if (hex.Length == 3)
            hex = string.Concat(hex.Select(c => new string(c, 2)));
        // Exactly six hex digits are required, so the result never exceeds 0xFFFFFF. Any other
        // length fails and leaves rgb at 0.
        return hex.Length == 6
            && uint.TryParse(hex, System.Globalization.NumberStyles.AllowHexSpecifier,
                System.Globalization.CultureInfo.InvariantCulture, out rgb);
    }

    /// <summary>
    /// The top byte is masked off, so 0x12ABCDEF formats as "#ABCDEF".
    /// </summary>
    public static string FormatColor(uint rgb) => $"#{rgb & 0xFFFFFFu:X6}";
}
