namespace GarteVia.Core.Tweaks;

/// <summary>Why a tweak is worth applying. A tweak may have several.</summary>
public enum TweakBenefit
{
    /// <summary>
    /// One tweak may list more than one benefit.
    /// </summary>
    LessTracking,
    CleanerWindows,
    FewerBackgroundApps,
    MoreDiskSpace,
    KeepsYourSettings,
    SleepAndWakeControl,
    Security,
    /// <summary>
    /// Fixes devices that disconnect or stop working.
    /// </summary>
    FixesDeviceDropOuts,
}
