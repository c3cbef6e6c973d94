using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Profiles;

/// <summary>
/// Maps a profile id to the catalogue subset it ticks/opts-in, with the rules
/// derived from tweak metadata (<see cref="ITweak.EffectiveRisk"/>, flags, tiers) apart from
/// Laptop Safe's short exclusion list. Quick Optimise is handed to
/// <see cref="QuickOptimisePlanner"/> end-to-end.
/// </summary>
public static class ProfileResolver
{
    /// <summary>Desktop-power toggles that Laptop Safe leaves out.</summary>
    private static readonly HashSet<string> LaptopSafeExcluded = new(StringComparer.Ordinal)
    {
        "fps.ultimate-performance",
        "fps.core-parking-off",
        "fps.power-throttling-off",
    };

    public static ResolvedProfile Resolve(
        string profileId,
        SystemInfo system,
        IReadOnlyList<ITweak> tweaks,
        TweakTier plan = TweakTier.Premium,
        // null = Uncertain (conservative: Quick Optimise drops the drive-changing plans).
        IReadOnlyList<DriveFact>? drives = null)
    {
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(tweaks);

        var profile = BuiltInProfiles.All.FirstOrDefault(p => string.Equals(p.Id, profileId, StringComparison.Ordinal))
            ?? throw new ArgumentException($"Unknown profile '{profileId}'.", nameof(profileId));

        if (profile.Id == QuickOptimisePlanner.ProfileId)
        {
            // Only Quick Optimise receives the drive facts; the other profiles never look at
            // drives.
            var quick = QuickOptimisePlanner.Plan(new QuickOptimiseInput(system, tweaks, plan, drives));
            // GroupBy keeps the first of any duplicate id, so ToDictionary cannot throw.
            var byId = tweaks.GroupBy(t => t.Id).ToDictionary(g => g.Key, g => g.First());
            return new ResolvedProfile(
                profile,
                [.. quick.Defaults.SelectMany(p => p.Changes).Select(id => byId[id])],
                [.. quick.OptIns.SelectMany(p => p.Changes).Select(id => byId[id])],
                quick);
        }

        // A plan only gets the tweaks its tier covers.
        var candidates = tweaks
            .Where(t => !t.Flags.HasFlag(TweakFlags.ExcludeFromProfiles)
                        && !RetiredTweaks.IsExperimental(t) && !RetiredTweaks.IsRetired(t) // Retired: a removed tweak never reaches a profile
                        && t.Risk < Risk.High                  // High and above need manual opt-in
                        && t.Category != TweakCategory.HighRisk
                        && t.Tier <= plan)           // Lite sees only Free+Lite tweaks
            .ToList();

        // This uses the machine-specific EffectiveRisk, whereas the candidate filter above uses
        // the static Risk, so a tweak has to pass both checks.
        static bool IsSafeNow(ITweak t, SystemInfo s) => t.EffectiveRisk(s) == Risk.Safe;

        switch (profile.Id)
        {
            case "balanced":
                // Every Safe-now tweak.
                return new ResolvedProfile(profile, candidates.Where(t => IsSafeNow(t, system)).ToList(), []);

            case "laptop-safe":
                // Balanced minus desktop-power toggles whose gain assumes a desktop.
                return new ResolvedProfile(
                    profile,
                    candidates.Where(t => IsSafeNow(t, system)).Where(t => !LaptopSafeExcluded.Contains(t.Id.Value)).ToList(),
                    []);

            case "competitive-desktop":
                // Safe-now plus the Moderate plumbing tweaks a gamer wants.
                return new ResolvedProfile(
                    profile,
                    candidates.Where(t =>
                        IsSafeNow(t, system)
                        || (t.EffectiveRisk(system) == Risk.Moderate
                            && t.Category is TweakCategory.NetworkPing or TweakCategory.Fps)).ToList(),
                    []);

            default:
                // Reached when a built-in profile id exists but has no rule set here, which keeps
                // a new profile from resolving to an empty selection without notice.
                throw new ArgumentException($"No rules for profile '{profileId}'.", nameof(profileId));
        }
    }
}
