namespace GarteVia.Core.Tweaks;

/// <summary>How sure the evidence is.</summary>
public enum Confidence
{
    /// <summary>
    /// Ordered from strongest evidence to weakest.
    /// </summary>
    Documented,
    CommunityVerified,
    /// <summary>
    /// The gain has not been measured.
    /// </summary>
    UnverifiedGain,
}
