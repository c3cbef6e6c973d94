using GarteVia.Core.Engine;
using GarteVia.Core.Licensing;
using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Upgrade;

/// <summary>One column of the comparison table: a plan, what it gives you, and its buy action.</summary>
public sealed partial class PlanColumn : ObservableObject
{
    readonly UpgradeViewModel _owner;

    internal PlanColumn(UpgradeViewModel owner, TweakTier tier)
    {
        _owner = owner;
        Tier = tier;
    }

    public TweakTier Tier { get; }
    public string Name => Loc.T(TweakTiers.Display(Tier));
    public bool IsFree => Tier is TweakTier.Free;
    public bool IsPlus => Tier is TweakTier.Plus;
    public bool IsPremium => Tier is TweakTier.Premium;
    public string PriceText => _owner.Pricing.Tag(_owner.Pricing.Price(Tier));
    /// <summary>
    /// Plus owners see the difference they would pay; everyone else sees the shared note from
    /// PlanComparison.
    /// </summary>
    public string PriceNote => Upgrades
        ? Loc.T($"{_owner.Pricing.Format(Cost)} for you: Plus owners pay the difference")
        : Loc.T(PlanComparison.PriceNote(Tier, _owner.Pricing));
    public string Summary => PlanComparison.Summary(_owner.Tweaks, Tier);

    /// <summary>True for the plan you have now.</summary>
    public bool IsCurrent => _owner.Plan == Tier;

    /// <summary>True when this is the tier that prompted the page (and not what you have already).</summary>
    public bool IsWanted => _owner.Wanted == Tier && !IsCurrent;

    /// <summary>What this column costs you now (zero for a plan you already get, or a lower one).</summary>
    public decimal Cost => _owner.Pricing.UpgradePrice(_owner.Plan, Tier);

    /// <summary>
    /// Only a paid plan can upgrade. From Free every paid column shows "Get" and its full price.
    /// </summary>
    bool Upgrades => _owner.Plan is not TweakTier.Free && Tier > _owner.Plan;

    /// <summary>False for your own plan and for lower ones, which your plan already includes.</summary>
    public bool CanBuy => Tier > _owner.Plan;

    /// <summary>What this column's button says for your starting point: include it, get it or move up.</summary>
    public string ButtonText =>
        IsCurrent ? Loc.T("Current plan")
        : Tier < _owner.Plan ? Loc.T("Included")
        : Upgrades ? Loc.T($"Upgrade for {_owner.Pricing.Format(Cost)}")
        : Loc.T($"Get {Name}");

    [RelayCommand(CanExecute = nameof(CanBuy))]
    void Buy() => _owner.OpenBuyPage(Tier);

    internal void Refresh()
    {
        // An empty name tells bindings that every property changed, since all of them hang off the
        // owner's plan.
        OnPropertyChanged(string.Empty);
        // CanBuy depends on the plan, so the command's enabled state has to be raised again.
        BuyCommand.NotifyCanExecuteChanged();
    }
}

/// <summary>The full plan comparison page in the app, shown while <see cref="IsOpen"/> is true.
/// Three columns, one per plan.</summary>
public sealed partial class UpgradeViewModel : ObservableObject
{
    readonly ILicenceService _licence;
    readonly IShellActions? _shell;

    public UpgradeViewModel(ILicenceService licence, IShellActions? shell, Pricing? pricing = null, IReadOnlyList<ITweak>? tweaks = null)
    {
        ArgumentNullException.ThrowIfNull(licence);
        _licence = licence;
        _shell = shell;
        Pricing = pricing ?? Pricing.Current;
        Tweaks = tweaks ?? TweakCatalog.All;
        // Sections are built once from the tweaks given at construction and are not rebuilt when
        // the licence changes.
        Sections = PlanComparison.Sections(Tweaks);
        Key = new LicenceKeyEntry(licence);
        Key.PropertyChanged += (_, e) =>
        {
            // ShowActivatedHere is derived from these two Key properties, so it is raised whenever
            // either one changes.
            if (e.PropertyName is nameof(LicenceKeyEntry.CanEnterKey) or nameof(LicenceKeyEntry.ShowActivationSuccess))
                OnPropertyChanged(nameof(ShowActivatedHere));
        };
        // FreeColumn, PlusColumn and PremiumColumn index into this list, so its order must stay
        // Free, Plus, Premium.
        Columns =
        [
            new PlanColumn(this, TweakTier.Free),
            new PlanColumn(this, TweakTier.Plus),
            new PlanColumn(this, TweakTier.Premium),
        ];
        // A licence change can change the plan, which changes every column's text, cost and buy
        // state.
        licence.Changed += (_, _) => Refresh();
    }

    /// <summary>True when this window has just activated a key, so there is no key box to show.</summary>
    public bool ShowActivatedHere => !Key.CanEnterKey && Key.ShowActivationSuccess;

    public Pricing Pricing { get; }

    /// <summary>Every tweak in the catalogue.</summary>
    public IReadOnlyList<ITweak> Tweaks { get; }

    /// <summary>The comparison's feature groups, where each row belongs (also in the exported web page).</summary>
    public IReadOnlyList<PlanSection> Sections { get; }

    /// <summary>
    /// Read live from the licence and never cached, so Refresh only has to raise notifications.
    /// </summary>
    public TweakTier Plan => _licence.Tier;
    public IReadOnlyList<PlanColumn> Columns { get; }
    public PlanColumn FreeColumn => Columns[0];
    public PlanColumn PlusColumn => Columns[1];
    public PlanColumn PremiumColumn => Columns[2];

    /// <summary>Where to paste a licence key, when one can be activated.</summary>
    public LicenceKeyEntry Key { get; }

    [ObservableProperty]
    public partial bool IsOpen { get; private set; }

    /// <summary>The tier that prompted this page (a paid control, a meter at its limit), marked in its column.</summary>
    [ObservableProperty]
    public partial TweakTier? Wanted { get; private set; }

    public string Title => Plan is TweakTier.Premium ? Loc.T("You have Premium") : Loc.T("Upgrade Combo's Tweaks");

    /// <summary>
    /// Leaves out the tax clause when there is no tax text, so the sentence has no empty part.
    /// </summary>
    public string Subtitle => Pricing.Tax.Length == 0
        ? Loc.T($"{Loc.T(Pricing.Purchase)}, prices in {Pricing.Currency}. No subscription. Plus owners move to Premium for the difference.")
        : Loc.T($"{Loc.T(Pricing.Purchase)}, prices in {Pricing.Currency}, {Loc.T(Pricing.Tax)}. No subscription. Plus owners move to Premium for the difference.");

    public string HonestyText => Loc.T("Results vary. No guaranteed FPS or ping gains.");
    public string AlwaysFree => Loc.T("Free in every plan, even if a licence stops working: Undo and Undo everything, backups and restore points, every Fix, Smart System Detection, the read-only tests, Resources, the BIOS guide, Support and Settings. A tweak you applied stays applied until you undo it. The one exception is a key with an end date (a giveaway or reward): when it ends, you can buy the plan to keep its tweaks, or they're undone.");
    public string Terms => Loc.T("A licence is for one person, on their own PCs, for the life of the major version you buy (every update of it). 14-day money-back guarantee, on top of your rights under the Australian Consumer Law. Full terms: EULA.txt.");

    /// <summary>The placeholder notice (null once real payment details are set).</summary>
    public string? PlaceholderNote => Pricing.BuyUrlIsPlaceholder
        ? Loc.T("Payments aren't set up yet: Buy opens a placeholder page for now.")
        : null;

    public bool IsDeveloperBuild => _licence.State.Status is LicenceStatus.DeveloperBuild;
    public string? DeveloperNote => IsDeveloperBuild
        ? (_licence.Preview is { } tier
            ? Loc.T($"Previewing {Loc.T(TweakTiers.Display(tier))}: the app behaves as {Loc.T(TweakTiers.Display(tier))} would.")
            : Loc.T("Every feature is unlocked for testing."))
            + " " + Loc.T("Licence keys can't be activated in this build; Settings › Developer › Preview as switches the plan.")
        : null;

    /// <summary>Shows the page for a plan you have reached for, so its column is highlighted.</summary>
    public void Open(TweakTier? wanted = null)
    {
        // Wanted is set before Refresh so the columns' IsWanted is raised with the new value.
        Wanted = wanted;
        // Clears the message from an earlier activation attempt, so reopening starts without a
        // stale result.
        Key.ActivationMessage = string.Empty;
        Refresh();
        // The page opens last, once every bound value is current.
        IsOpen = true;
    }

    [RelayCommand]
    void Close() => IsOpen = false;

    /// <summary>Opens the order page for a plan, priced from the plan you have.</summary>
    internal void OpenBuyPage(TweakTier tier) => _shell?.OpenWebsite(Pricing.BuyUrl(tier, Plan));

    void Refresh()
    {
        OnPropertyChanged(nameof(Plan));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(IsDeveloperBuild));
        OnPropertyChanged(nameof(DeveloperNote));
        foreach (var column in Columns) column.Refresh();
    }
}
