namespace GarteVia.Core.NetworkTests;

/// <summary>What to say about a reading that did not reach.</summary>
public enum BufferbloatProblem
{
    /// <summary>
    /// The reading is usable.
    /// </summary>
    None,
    /// <summary>
    /// No load was measured, so the result cannot be trusted.
    /// </summary>
    NoTraffic,
    TimedOut,
}
