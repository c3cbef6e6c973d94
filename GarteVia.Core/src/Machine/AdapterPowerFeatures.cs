namespace GarteVia.Core.Machine;

/// <summary>
/// Names for the two adapter power-management switches, kept in one place.
/// </summary>
public static class AdapterPowerFeatures
{
    /// <summary>A USB adapter's ability to be suspended when idle.</summary>
    public const string SelectiveSuspend = "SelectiveSuspend";

    /// <summary>Device sleep when the cable is disconnected.</summary>
    public const string DeviceSleepOnDisconnect = "DeviceSleepOnDisconnect";

    /// <summary>Both, in a fixed order, for callers that need to enumerate them.</summary>
    public static IReadOnlyList<string> All { get; } = [SelectiveSuspend, DeviceSleepOnDisconnect];
}
