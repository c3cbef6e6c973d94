namespace GarteVia.Core.Hardware;

/// <summary>One label-value line of hardware detail.</summary>
public sealed record HardwareFact(string Label, string Value);

/// <summary>One plain-language line of advice, with an optional guide to read.</summary>
public sealed record HardwareTip(HardwareTipKind Kind, string Text, string? GuideId = null);

/// <summary>One report section: a title, its detail rows, and the advice written beneath them.</summary>
public sealed record HardwareSection(
    string Title,
    IReadOnlyList<HardwareFact> Facts,
    IReadOnlyList<HardwareTip> Tips);
