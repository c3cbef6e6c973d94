/*
 * Wraps one plan feature for the UI. It looks up the feature's tier once, asks the plan source
 * whether that tier is locked, and builds localised name and explanation text. When the source
 * raises PlanChanged, it re-notifies IsLocked and raises Changed. ShowUpgrade passes the tier to
 * the source's upgrade request.
 */
using GarteVia.Core.Licensing;
using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Upgrade;

public sealed partial class PlanLock : ObservableObject
{
    readonly IPlanSource _cards;
    readonly string? _text;

    public PlanLock(IPlanSource cards, PlanFeature feature, string? text = null)
    {
        ArgumentNullException.ThrowIfNull(cards);
        _cards = cards;
        _text = text;
        Feature = feature;
        Tier = Plans.TierOf(feature);
        cards.PlanChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(IsLocked));
            Changed?.Invoke(this, EventArgs.Empty);
        };
    }

    public PlanFeature Feature { get; }
    public TweakTier Tier { get; }
    public string Name => Loc.T(Plans.Info(Feature).Name);
    public bool IsLocked => _cards.IsLocked(Tier);
    public bool IsPremium => Tier is TweakTier.Premium;
    public string TierText => Loc.T(TweakTiers.Display(Tier));
    /// <summary>
    /// The caller's text, when given, replaces the default second sentence.
    /// </summary>
    public string Text => Loc.T($"{Name}: part of {TierText}.") + " " + (_text ?? Loc.T("You can still see everything here, and ending or undoing always works."));

    public event EventHandler? Changed;

    [RelayCommand]
    void ShowUpgrade() => _cards.RequestUpgrade(Tier);
}
