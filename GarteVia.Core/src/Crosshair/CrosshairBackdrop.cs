namespace GarteVia.Core.Crosshair;

/// <summary>A colour the crosshair's design canvas can sit on while being drawn.</summary>
/// <param name="Key">Stable identifier — what the picker reads and what a preference could remember.</param>
/// <param name="Name">The picker's English label; a display layer translates it through its own strings.</param>
/// <param name="Color">Six-hex-digit backdrop colour, <c>#RRGGBB</c>.</param>
/// <param name="IsLight">True for a bright backdrop.</param>
public sealed record CrosshairBackdrop(string Key, string Name, string Color, bool IsLight);

/// <summary>
/// The designer's background colours. List order is presentation order.
/// </summary>
public static class CrosshairBackdrops {
    /// <summary>Standard dark backdrop — the designer's default.</summary>
    public static CrosshairBackdrop Dark { get; } = new("dark", "Dark", "#0E0F16", IsLight: false);

    /// <summary>Every known backdrop, in picker order.</summary>
    public static IReadOnlyList<CrosshairBackdrop> All { get; } = [
        Dark,
        new("black", "Black", "#000000", IsLight: false),
        new("grey", "Grey", "#7D8189", IsLight: true),
        new("white", "White", "#F1F2F4", IsLight: true),
        new("sky", "Sky", "#8FB9E6", IsLight: true),
        new("grass", "Grass", "#4D7A3E", IsLight: false),
    ];

    /// <summary>Looks a backdrop up by <paramref name="key"/>; falls back to <see cref="Dark"/> for unknown keys — the designer's default.</summary>
    public static CrosshairBackdrop Find(string key) => All.FirstOrDefault(b => b.Key == key) ?? Dark;
}
