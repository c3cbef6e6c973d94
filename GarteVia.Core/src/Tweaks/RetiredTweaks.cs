using GarteVia.Core.Localization;

namespace GarteVia.Core.Tweaks;

/// <summary>
/// Retired features stay reversible (so people can undo them) but must never be offered as a one-click toggle again.
/// </summary>
public static class RetiredTweaks
{
    /// <summary>
    /// Shown in place of the switch for a retired tweak; it is passed through Loc.T, so this
    /// English text is the translation key and editing it breaks existing translations.
    /// </summary>
    public static string Reason => Loc.T("Retired in 1.0.2: High risk, and no measured gain. You can undo it here; it can't be turned on again.");

    /// <summary>
    /// Both checks read only the Flags bit set on the tweak, so a tweak can be retired and
    /// experimental at once.
    /// </summary>
    public static bool IsRetired(this ITweak tweak) => tweak.Flags.HasFlag(TweakFlags.Retired);

    public static bool IsExperimental(this ITweak tweak) => tweak.Flags.HasFlag(TweakFlags.Experimental);
}
