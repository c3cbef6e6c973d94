namespace GarteVia.Core.Tweaks;

/// <summary>
/// A documented setting the Core leaves alone, with a reason.
/// </summary>
/// <param name="Name">The setting's name in Windows' own words.</param>
/// <param name="Where">Where it lives.</param>
/// <param name="Reason">Why the Core leaves it alone, in plain words.</param>
/// <param name="Urls">Web links to official pages about it.</param>
public sealed record SkippedTweak(
    string Name,
    string Where,
    string Reason,
    IReadOnlyList<string> Urls);
