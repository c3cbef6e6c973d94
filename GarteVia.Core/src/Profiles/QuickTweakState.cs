namespace GarteVia.Core.Profiles;

/// <summary>What running this again would do.</summary>
public enum QuickTweakState
{
    /// <summary>
    /// Not checked yet.
    /// </summary>
    Unknown,
    WouldChange,
    AlreadySet,
    Unavailable,
    /// <summary>
    /// The check itself failed, which is different from the tweak being unavailable.
    /// </summary>
    CouldNotCheck,
}
