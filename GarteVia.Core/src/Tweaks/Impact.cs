namespace GarteVia.Core.Tweaks;

/// <summary>How big the gain is claimed to be.</summary>
public enum Impact
{
    /// <summary>
    /// Ordered from the largest claimed gain to none.
    /// </summary>
    Noticeable,
    Small,
    Situational,
    NotForFps,
    /// <summary>
    /// For when a gain was looked for and not found.
    /// </summary>
    NoMeasuredGain,
}
