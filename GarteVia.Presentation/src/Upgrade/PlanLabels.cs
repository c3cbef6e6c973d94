using GarteVia.Core.Engine;
using GarteVia.Core.Localization;
using GarteVia.Core.Licensing;
using GarteVia.Core.Tweaks;

namespace GarteVia.Presentation.Upgrade;

/// <summary>The short text for the plan in force, shown next to a tweak and on its panel. Written once, so it says one
/// thing wherever a tweak is shown.</summary>
public static class PlanLabels
{
    /// <summary>Names the plan in force: with the time it has left, or as a preview or a developer build.</summary>
    public static string For(IFeatureGate licence)
    {
        ArgumentNullException.ThrowIfNull(licence);
        // A plain feature gate has no state to describe, so only the tier name is shown.
        if (licence is not ILicenceService holder)
            return Loc.T(TweakTiers.Display(licence.Tier));
        // With no licence at all the label is a preview when one is set, otherwise a developer
        // build.
        if (holder.State is { Status: LicenceStatus.DeveloperBuild })
            return holder.Preview is { } preview
                ? Loc.T($"{Loc.T(TweakTiers.Display(preview))} · preview")
                : Loc.T($"{Loc.T(TweakTiers.Display(licence.Tier))} · developer build");
        // The remaining time is appended only when the licence reports one; otherwise just the
        // tier name is shown.
        return holder.TimeLeft is { } left
            ? Loc.T($"{Loc.T(TweakTiers.Display(licence.Tier))} · {LicenceTime.Left(left)} left")
            : Loc.T(TweakTiers.Display(licence.Tier));
    }
}
