namespace GarteVia.Core.Crosshair;

/// <summary>The thumbnail grid's filter taxonomy — a design belongs to every category its layers' kinds add up to.</summary>
public static class CrosshairCategories {
    /// <summary>The categories a design belongs to — from its visible layers' kinds; three arms with no top arm make a T, that is the taxonomy's one shape rule.</summary>
    public static CrosshairCategory Of(CrosshairDesign design) {
        ArgumentNullException.ThrowIfNull(design);
        // Clamped before filtering, and hidden layers never count toward any category.
        var layers = design.Clamped().Layers.Where(l => l.Visible).ToList();
        var category = CrosshairCategory.None;
        // Distinct directions, so two lines on the same arm count as one arm.
        var arms = layers.Where(l => l.Kind == CrosshairLayerKind.Line).Select(l => l.Direction).Distinct().ToList();
        // Four distinct arms make a Cross. Three arms make a T only when Top is the missing one,
        // so a design lacking its bottom arm gets neither.
        if (arms.Count == 4) {
            category |= CrosshairCategory.Cross;
        } else if (arms.Count == 3 && !arms.Contains(CrosshairArm.Top)) {
            category |= CrosshairCategory.TShape;
        }

        // Dot only for designs with no line arms; a dot inside a cross is just a Cross.
        if (arms.Count == 0 && layers.Any(l => l.Kind == CrosshairLayerKind.Dot)) {
            category |= CrosshairCategory.Dot;
        }

        if (layers.Any(l => l.Kind == CrosshairLayerKind.Circle)) {
            category |= CrosshairCategory.Circle;
        }

        if (layers.Any(l => l is { Kind: CrosshairLayerKind.Rectangle or CrosshairLayerKind.Polygon })) {
            category |= CrosshairCategory.Shape;
        }

        if (layers.Any(l => l.Kind == CrosshairLayerKind.Image)) {
            category |= CrosshairCategory.Image;
        }

        // A design with no visible layers, or only unmatched kinds, comes back as None.
        return category;
    }

    /// <summary>The category a styles-sheet row files under — its most distinctive one, most distinctive first; none at all: None.</summary>
    public static CrosshairCategory Main(CrosshairCategory categories) =>
        new[] { CrosshairCategory.Image, CrosshairCategory.Shape, CrosshairCategory.Cross, CrosshairCategory.TShape, CrosshairCategory.Circle, CrosshairCategory.Dot }
            .FirstOrDefault(c => categories.HasFlag(c));

    /// <summary>The filter categories in display order: Cross and T-Shape first, then Dot, Circle, Shape, Image.</summary>
    public static IReadOnlyList<CrosshairCategory> All { get; } = [
        CrosshairCategory.Cross,
        CrosshairCategory.TShape,
        CrosshairCategory.Dot,
        CrosshairCategory.Circle,
        CrosshairCategory.Shape,
        CrosshairCategory.Image,
    ];
}
