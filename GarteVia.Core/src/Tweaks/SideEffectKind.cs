namespace GarteVia.Core.Tweaks;

/// <summary>Every distinct side effect the per-tweak help must be able to describe.</summary>
public enum SideEffectKind
{
    /// <summary>
    /// None means nothing to warn about.
    /// </summary>
    None,
    CaptureDisabled,
    Notifications,
    Appearance,
    CursorFeel,
    /// <summary>
    /// The network briefly drops, so a running game or call may break.
    /// </summary>
    NetworkDrop,
    Restart,
    MorePower,
    Battery,
    /// <summary>
    /// Keep this listed in the help, because the user needs to see it.
    /// </summary>
    SecurityReduced,
    /// <summary>Stops something running.</summary>
    FeaturesStop,
    Other,
}
