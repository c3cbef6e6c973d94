namespace GarteVia.Core.Tweaks;

/// <summary>
/// Where a tweak's setting comes from, in the fixed English technical language (never translated).
/// </summary>
public sealed record TweakSource(
    Confidence Confidence,
    string WindowsDefault,
    IReadOnlyList<string> Urls,
    string AppliesTo = "Windows 10 and 11");
