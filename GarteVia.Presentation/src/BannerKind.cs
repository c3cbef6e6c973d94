namespace GarteVia.Presentation;

/// <summary>What a banner should say.</summary>
public enum BannerKind
{
    /// <summary>
    /// Info is zero, so a default banner is the mildest kind.
    /// </summary>
    Info = 0,
    Warning = 1,
    Error = 2
}
