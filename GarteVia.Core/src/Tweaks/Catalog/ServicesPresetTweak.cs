using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.Licensing;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// Switches a named list of services' Start values when the user enables the tweak: every
/// non-optional entry for Basic, the ticked entries for Custom. Desktop-only entries are
/// skipped on laptops, and services this PC doesn't have are skipped.
/// </summary>
public sealed class ServicesPresetTweak : DeclarativeTweak
{
    public required IReadOnlyList<PresetService> Services { get; init; }

    /// <summary>
    /// Cached on first read; Services is init-only, so the cached list can't drift from it.
    /// </summary>
    private TweakChoice? _choice;

    // The option list is the declared services, so it is built once.
    public override TweakChoice? Choice => _choice ??= new TweakChoice(
        "Services in the preset",
        [.. Services.Select(s => new TweakChoiceValue(
            s.Name,
            $"{s.DisplayName} → {s.StartText}: {s.Loses}",
            StartsUnticked: s.Optional))],
        MultiSelect: true);

    /// <summary>The Custom services tier while a ticked optional service would change; otherwise the tweak's own tier.</summary>
    public override TweakTier TierFor(string? option)
    {
        // A null option means the Basic preset, which never includes optional entries, so it keeps
        // the tweak's own tier.
        if (option is not null)
            foreach (TweakChoiceValue pick in Choice!.Picked(option))
                if (Services.Any(s => s.Optional && s.Name == pick.Value))
                    return Plans.TierOf(PlanFeature.ServicesCustom);
        return Tier;
    }

    /// <summary>
    /// Every declared service is listed, including optional and desktop-only ones, so any pick
    /// stays within the declared targets.
    /// </summary>
    public override IReadOnlyList<TargetPattern> DeclaredTargets => [..
        Services.Select(s => new TargetPattern(ForbiddenTargets.ServiceStartTarget(s.Name)))];

    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context)
    {
        // Null option selects Basic: every non-optional entry. Otherwise only the ticked names
        // count, optional or not, so a Custom pick can also leave out Basic entries.
        IEnumerable<PresetService> picked = context.Option is null
            ? Services.Where(s => !s.Optional)
            : Services.Where(s => Choice!.Picked(context.Option).Any(p => p.Value == s.Name));
        return [.. picked
            .Where(s => !s.DesktopOnly || !context.System.IsLaptopLike)
            .Where(s => context.Machine.Registry.Read(
                ServiceStartTweak.Key(s.Name), "Start").Value is RegistryValue.DWord)
            .Select(s => (ChangeSpec)new RegistryValueChange(
                ServiceStartTweak.Key(s.Name), "Start",
                new RegistryValue.DWord(s.Start)))];
    }
}
