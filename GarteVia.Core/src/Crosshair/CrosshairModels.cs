using GarteVia.Core.Licensing;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Crosshair;

/// <summary>One selectable crosshair: a name, its look, and whether it needs Plus (<see cref="Tier"/>).</summary>
public sealed record CrosshairPreset(string Id, string Name, CrosshairDesign Design, TweakTier Tier)
{
    /// <summary>True when this one is part of the Plus pack rather than the free set.</summary>
    public bool NeedsPlus => Tier > TweakTier.Free;
}

/// <summary>
/// The starting crosshairs. Four are free; the rest are the Crosshair+ pack.
/// </summary>
public static class CrosshairPresets
{
    /// <summary>The preset used by default.</summary>
    public const string AimDefault = "dot";

    /// <summary>
    /// The Plus tier comes from the plan table, so the Plus presets always need whatever plan
    /// grants CrosshairPlus. It is read once, when All is first built, so later changes to that
    /// table don't reach presets already made.
    /// </summary>
    private static TweakTier PlusTier => Plans.TierOf(PlanFeature.CrosshairPlus);

    /// <summary>
    /// Returns null when no preset has this id, despite the non-nullable return type. With
    /// duplicate ids the first in All wins.
    /// </summary>
    public static CrosshairPreset Find(string id) => All.FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// Kept as its own property so callers can use it directly; it is also the first entry of All.
    /// </summary>
    public static CrosshairPreset Classic { get; } = new(
        "classic", "Classic",
        new CrosshairDesign { Length = 6, Gap = 3, Thickness = 2, Outline = 1, Color = "#4ADE80" },
        TweakTier.Free);

    /// <summary>
    /// Classic must stay declared above this list, because static initializers run in text order
    /// and a later Classic would still be null when this list is built.
    /// </summary>
    public static IReadOnlyList<CrosshairPreset> All { get; } =
    [
        Classic,
        new("dot", "Dot",
            new CrosshairDesign { Length = 0, Dot = 4, Outline = 1, Color = "#22D3EE" },
            TweakTier.Free),
        new("cross-dot", "Cross + dot",
            new CrosshairDesign { Length = 5, Gap = 4, Thickness = 2, Dot = 2, Outline = 1, Color = "#FACC15" },
            TweakTier.Free),
        new("t-shape", "T-shape",
            new CrosshairDesign { Length = 6, Gap = 3, Thickness = 2, TopLine = false, Outline = 1, Color = "#FFFFFF" },
            TweakTier.Free),
        // Everything below is the Plus pack.
        new("circle", "Circle",
            new CrosshairDesign { Length = 0, Circle = 7, Thickness = 2, Dot = 2, Outline = 0, Color = "#F472B6" },
            PlusTier),
        new("tiny", "Tiny",
            new CrosshairDesign { Length = 3, Gap = 2, Thickness = 1, Dot = 1, Outline = 1, Color = "#4ADE80" },
            PlusTier),
        new("wide", "Wide",
            new CrosshairDesign { Length = 8, Gap = 7, Thickness = 2, Outline = 1, Color = "#22D3EE" },
            PlusTier),
        new("bold", "Bold",
            new CrosshairDesign { Length = 6, Gap = 2, Thickness = 4, Outline = 1, Color = "#FFFFFF" },
            PlusTier),
    ];

    /// <summary>The ready-made palette behind the Color swatches, so members can try colors
    /// without guessing hex codes.</summary>
    public static IReadOnlyList<string> Swatches { get; } =
        ["#4ADE80", "#22D3EE", "#FACC15", "#F472B6", "#FFFFFF", "#F87171", "#A78BFA"];
}

/// <summary>The keys a crosshair can be turned on and off with.</summary>
public static class CrosshairKeys
{
    /// <summary>
    /// Matches the first entry of All, so the default is always one of the offered choices.
    /// </summary>
    public const string Default = "F8";

    /// <summary>The choices offered, in the order the picker lists them.</summary>
    public static IReadOnlyList<string> All { get; } = ["F8", "Insert", "Ctrl+Alt+H"];
}

/// <summary>A crosshair kept on this PC under the name the user gave it.</summary>
public sealed record SavedCrosshair(string Id, string Name, CrosshairDesign Design);

/// <summary>Which crosshair a toggle key switches in or out.</summary>
public sealed record CrosshairShortcut(string Crosshair, string? Keys = null, string? Pad = null);

/// <summary>A named on-screen spot the crosshair can be put at.</summary>
public sealed record CrosshairPosition(string Name, int X, int Y)
{
    /// <summary>The longest name a spot may have.</summary>
    public const int MaxName = 30;
}
