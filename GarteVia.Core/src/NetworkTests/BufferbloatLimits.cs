namespace GarteVia.Core.NetworkTests;

/// <summary>How long the bufferbloat test keeps listening before it gives up.</summary>
/// <remarks>
/// Both the gap between two replies and the whole run. Either one ending first stops
/// the measurement.
///
/// The two most likely causes of a run that never completes are a VPN or a proxy that
/// swallows probes outside its own traffic, and a connection that has almost nothing
/// left to send once the load is running. Neither resolves by waiting longer: the
/// first blocks probes for the whole run, the second clears the moment the load
/// stops.
/// </remarks>
public sealed record BufferbloatLimits(TimeSpan StopWait, TimeSpan Total)
{
    /// <summary>
    /// Three seconds of silence between replies or two minutes overall ends the run, whichever
    /// comes first; longer waits would not help either likely cause.
    /// </summary>
    public static BufferbloatLimits Default { get; } = new(
        StopWait: TimeSpan.FromSeconds(3),
        Total: TimeSpan.FromMinutes(2));
}
