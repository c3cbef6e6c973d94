namespace GarteVia.Core.Tweaks;

/// <summary>How dangerous a change is.</summary>
public enum Risk
{
    /// <summary>
    /// Ordered from the least dangerous change to the most.
    /// </summary>
    Safe,
    Moderate,
    High,
    /// <summary>
    /// Only for changes that need an explicit opt-in.
    /// </summary>
    Extreme,
}
