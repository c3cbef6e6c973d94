namespace GarteVia.Core.Tweaks;

/// <summary>Every state a tweak's live status reader can report.</summary>
public enum TweakStatusKind
{
    /// <summary>
    /// Can be combined with other status values.
    /// </summary>
    NotSupported,
    NotApplied,
    Applied,
    AppliedRestartPending,
    /// <summary>
    /// Windows already has this value, so nothing was changed.
    /// </summary>
    AlreadySetByWindows,
    Partial,
    /// <summary>
    /// Something changed the setting after it was applied.
    /// </summary>
    ChangedOutsideApp,
    /// <summary>
    /// A policy controls this setting, so changing it would not hold.
    /// </summary>
    ManagedByPolicy,
    NeedsAttention,
    Unknown,
}
