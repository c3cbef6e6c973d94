/*
 * Pairs a required stroke string with an optional fill string, compared by value.
 */
namespace GarteVia.Presentation.Icons;

/// <summary>
/// Fill is null when omitted, so callers may pass only a stroke.
/// </summary>
public sealed record LucideGlyph(string Stroke, string? Fill = null);
