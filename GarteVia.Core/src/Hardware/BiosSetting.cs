namespace GarteVia.Core.Hardware;

/// <summary>A firmware setting with advice on it, why it matters and where to find it.</summary>
public sealed record BiosSetting(string Name, string Advice, string Why, string Where, string? Caution = null);
