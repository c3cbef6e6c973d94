namespace GarteVia.Core.Tweaks;

[Flags]
public enum TweakFlags
{
    /// <summary>
    /// Flags combine, so a tweak can have several at once.
    /// </summary>
    None = 0,
    /// <summary>
    /// These tweaks are never applied as part of a profile.
    /// </summary>
    ExcludeFromProfiles = 1 << 0,
    /// <summary>
    /// Marks tweaks that run in the NetworkInterrupting phase.
    /// </summary>
    CausesNetworkInterruption = 1 << 1,
    TouchesBootConfiguration = 1 << 2,
    PerUser = 1 << 3,
    PersonalPreference = 1 << 4,
    /// <summary>
    /// After applying, the user must confirm the change or it reverts.
    /// </summary>
    NeedsKeepChangesCheck = 1 << 5,
    Advanced = 1 << 6,
    Experimental = 1 << 7,
    /// <summary>
    /// Retired tweaks are kept so they can still be undone, but are not offered.
    /// </summary>
    Retired = 1 << 8,
    /// <summary>
    /// The setting only exists on Windows 11; on Windows 10 the card says so rather than hiding.
    /// </summary>
    RequiresWindows11 = 1 << 9,
}
