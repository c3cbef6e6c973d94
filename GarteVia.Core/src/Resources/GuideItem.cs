namespace GarteVia.Core.Resources;

/// <summary>
/// A plain-language walkthrough for a setting that has no button in this app:
/// a title, a summary, the steps to follow and an optional caution.
/// </summary>
public sealed record GuideItem(
    string Id,
    string Title,
    string Summary,
    IReadOnlyList<string> Steps,
    string? Caution = null);
