using System.Collections.ObjectModel;
using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Cards;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

// One tweak page: a tab row along the top plus search and filters.
public sealed partial class TweakPageViewModel : PageViewModel
{
    public PingTestViewModel? PingTest { get; init; }
    public DnsTestViewModel? DnsTest { get; init; }
    public TimerToolsViewModel? Timer { get; init; }

    // The latest tool load, so callers can wait for it.
    public Task ToolsLoaded { get; private set; } = Task.CompletedTask;

    // Filter choices. The first of each is the default and means "no filter".
    public IReadOnlyList<FilterOption<Risk>> RiskOptions { get; } =
    [
        new(Loc.T("Any risk"), null),
        new(Loc.T("Safe"), Risk.Safe),
        new(Loc.T("Moderate"), Risk.Moderate),
        new(Loc.T("High"), Risk.High),
        new(Loc.T("Extreme"), Risk.Extreme),
    ];

    public IReadOnlyList<FilterOption<Impact>> ImpactOptions { get; } =
    [
        new(Loc.T("Any impact"), null),
        new(Loc.T("Noticeable"), Impact.Noticeable),
        new(Loc.T("Small"), Impact.Small),
        new(Loc.T("Situational"), Impact.Situational),
        new(Loc.T("Not for FPS"), Impact.NotForFps),
        new(Loc.T("No measured gain"), Impact.NoMeasuredGain),
    ];

    public IReadOnlyList<FilterOption<CardState>> StateOptions { get; } =
    [
        new(Loc.T("Applied or not"), null),
        new(Loc.T("Applied"), CardState.Applied),
        new(Loc.T("Not applied"), CardState.NotApplied),
    ];

    public IReadOnlyList<FilterOption<CardSort>> SortOptions { get; } =
    [
        new(Loc.T("Recommended"), CardSort.Recommended),
        new(Loc.T("Name"), CardSort.Name),
        new(Loc.T("Impact"), CardSort.Impact),
        new(Loc.T("Risk"), CardSort.Risk),
        new(Loc.T("Newest"), CardSort.Newest),
    ];

    // Every card the page shows right now, across all its sections.
    public ObservableCollection<TweakCardViewModel> Cards { get; } = [];

    // The single section a search fills.
    private readonly CardSection _results = new(Loc.T("Results"), TweakTab.None, null);

    private readonly TweakCardStore _store;
    private bool _ready;
    private bool _shown;
    private readonly Func<string>? _hiddenNotice;

    public TweakPageViewModel(
        TweakCardStore store, string key, string title, string icon, string intro,
        IReadOnlyList<TweakTabViewModel> tabs, string? banner = null, string? advice = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(tabs);
        _store = store;
        Key = key;
        Title = title;
        Icon = icon;
        Intro = intro;
        Banner = banner;
        Advice = advice;
        AllTabs = tabs;

        RiskFilter = RiskOptions[0];
        ImpactFilter = ImpactOptions[0];
        StateFilter = StateOptions[0];
        Sort = SortOptions[0];

        // A change of plans should not need the app reopened.
        store.Refreshed += (_, _) => Rebuild();

        // Tools may ask for another page to open, so relay that outward.
        foreach (var tool in Tools.OfType<IRequestsNavigation>())
        {
            tool.NavigateRequested += (_, target) => RequestNavigate(target);
        }

        _ready = true;
        Rebuild();
        SelectedTab = VisibleTabs.FirstOrDefault();
    }

    // Every distinct tool across the tabs.
    private IEnumerable<object> Tools =>
        AllTabs.SelectMany(ToolsOf).Distinct();

    // Everything a tab owns that can load: its tools plus the pieces in the
    // order they appear on the screen.
    private static IEnumerable<object> ToolsOf(TweakTabViewModel tab) =>
        tab.Extras.Concat(tab.Below.Select(b => b.Content)).Concat(tab.Toolbar);

    public override Task OnShownAsync()
    {
        _shown = true;
        ToolsLoaded = LoadToolsAsync(SelectedTab);
        return ToolsLoaded;
    }

    // Once hidden, switching tabs no longer loads their tools.
    public override void OnHidden() => _shown = false;

    private static async Task LoadToolsAsync(TweakTabViewModel? tab)
    {
        if (tab is null)
        {
            return;
        }

        foreach (var loadable in ToolsOf(tab).Distinct().OfType<ILoadsWhenShown>())
        {
            try
            {
                await loadable.LoadAsync();
            }
            catch (Exception ex) when (
                ex is IOException or InvalidOperationException
                or UnauthorizedAccessException or TimeoutException)
            {
                // Left empty, so the tool shows an honest "couldn't test".
            }
        }
    }

    public override IReadOnlyList<TweakId> TweaksInView
    {
        get
        {
            var open = SelectedTab;
            List<TweakTabViewModel> tabs = open is null
                ? [.. AllTabs]
                : [open, .. AllTabs.Where(t => t != open)];

            List<TweakId> ids = [];
            ids.AddRange(tabs.SelectMany(t =>
                OnTab(t).Select(c => c.Id).Concat(ToolsOf(t).OfType<IUsesTweaks>().SelectMany(u => u.TweaksUsed))).Distinct());
            return ids.AsReadOnly();
        }
    }

    public override string Key { get; }
    public override string Title { get; }
    public override string Icon { get; }
    public string Intro { get; }
    public override string Subtitle => Intro;
    // Shown for the whole page, whatever tab is open. For facts that hold of
    // every tab here. Per-tab guidance belongs on the tab, not here.
    public string? Banner { get; }
    // Shown under the banner, with its own look so it reads as a suggestion.
    public string? Advice { get; }
    public Func<string>? HiddenNotice
    {
        get => _hiddenNotice;
        init { _hiddenNotice = value; HiddenNoticeText = value?.Invoke(); }
    }
    [ObservableProperty] public partial string? HiddenNoticeText { get; private set; }

    [RelayCommand]
    private void OpenSettings() => RequestNavigate("settings");

    // The full set, kept apart from what the load showed, so the active
    // filters still have something to read from.
    public IReadOnlyList<TweakTabViewModel> AllTabs { get; }
    [ObservableProperty] public partial IReadOnlyList<TweakTabViewModel> VisibleTabs { get; private set; } = [];
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(Extras),
        nameof(Tips),
        nameof(TabIntro),
        nameof(Below),
        nameof(Toolbar),
        nameof(ShowNotices))]
    public partial TweakTabViewModel? SelectedTab { get; set; }

    partial void OnSelectedTabChanged(TweakTabViewModel? value)
    {
        Rebuild();
        if (_shown)
        {
            ToolsLoaded = LoadToolsAsync(value);
        }
    }

    // Opens the tab a named tweak lives on, clearing the search first: landing
    // on a tab with the search left over would show nothing at all.
    public void SelectTabFor(TweakTab tab)
    {
        SearchText = string.Empty;
        var target = VisibleTabs.FirstOrDefault(t => t.CardTabs.Contains(tab));
        if (target is not null)
        {
            SelectedTab = target;
        }
    }

    // Opens a tab by its stable key, clearing the search like SelectTabFor.
    // False when no such tab is shown right now.
    public override bool SelectTab(string key)
    {
        var target = VisibleTabs.FirstOrDefault(t => t.Key == key);
        if (target is null)
        {
            return false;
        }

        SearchText = string.Empty;
        SelectedTab = target;
        return true;
    }

    // What the open tab shows up the top, in the order it goes in. All of it
    // steps aside while a search is running, which spans every tab.
    public IReadOnlyList<object> Extras => IsSearching ? Array.Empty<object>() : SelectedTab?.Extras ?? [];

    // Tools shown below the cards, kept apart so the filters can stay above
    // them.
    public IReadOnlyList<ToolSection> Below => IsSearching ? Array.Empty<ToolSection>() : SelectedTab?.Below ?? [];

    // Toolbar buttons for the open tab, shown at its left with the filters.
    public IReadOnlyList<object> Toolbar => SelectedTab?.Toolbar ?? [];
    public IReadOnlyList<string> Tips => IsSearching ? Array.Empty<string>() : SelectedTab?.Tips ?? [];

    // Notices show on the first visible tab only, and not while searching.
    public bool ShowNotices => !IsSearching && SelectedTab != null
        && SelectedTab == VisibleTabs.FirstOrDefault();

    public string? TabIntro => IsSearching ? null : SelectedTab?.Intro;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSearching), nameof(Extras), nameof(Tips), nameof(TabIntro), nameof(Below), nameof(ShowNotices))]
    public partial string SearchText { get; set; } = string.Empty;

    partial void OnSearchTextChanged(string value) => Rebuild();

    public bool IsSearching => SearchText.Trim().Length > 0;

    [ObservableProperty] public partial FilterOption<Risk>? RiskFilter { get; set; }
    [ObservableProperty] public partial FilterOption<Impact>? ImpactFilter { get; set; }
    [ObservableProperty] public partial FilterOption<CardState>? StateFilter { get; set; }

    partial void OnRiskFilterChanged(FilterOption<Risk>? value) => Rebuild();
    partial void OnImpactFilterChanged(FilterOption<Impact>? value) => Rebuild();
    partial void OnStateFilterChanged(FilterOption<CardState>? value) => Rebuild();

    // Tick to keep it on. For changes that need a restart before they show any effect.
    [ObservableProperty] public partial bool NeedsRebootOnly { get; set; }

    partial void OnNeedsRebootOnlyChanged(bool value) => Rebuild();

    // Tick to keep it on. For tweaks added since this version of the app, so
    // a return visit does not mean reading the whole list again.
    [ObservableProperty] public partial bool NewOnly { get; set; }
    [ObservableProperty] public partial FilterOption<CardSort>? Sort { get; set; }
    [ObservableProperty] public partial bool ShowUnsupported { get; set; }

    partial void OnNewOnlyChanged(bool value) => Rebuild();
    partial void OnSortChanged(FilterOption<CardSort>? value) => Rebuild();
    partial void OnShowUnsupportedChanged(bool value) => Rebuild();

    // What the current load, filters, and search leave on the page, one group
    // per tab section. Cards only; tools stay in Extras above the list.
    [ObservableProperty] public partial IReadOnlyList<CardSection> VisibleSections { get; private set; } = [];
    [ObservableProperty]
    public partial int HiddenCount { get; private set; }

    partial void OnHiddenCountChanged(int value) => OnPropertyChanged(nameof(HiddenText));

    public string HiddenText => Loc.T(
        HiddenCount,
        $"Show {HiddenCount} tweak not available on this PC",
        $"Show {HiddenCount} tweaks not available on this PC");
    [ObservableProperty] public partial bool NothingMatches { get; private set; }

    // The filter row shows while searching, or on a tab with cards to show.
    public bool ShowFilters
    {
        get => IsSearching
            || (SelectedTab is { HidesCards: false, Sections.Count: > 0 } && (SelectedTab.Count > 0 || ShowUnsupported));
    }

    // The toolbar only exists where it has something, so pages without
    // cards keep the full width for their own content.
    public bool ShowToolbar => ShowFilters || Toolbar.Count > 0;

    // Only here so wide screens can show this on the filter row instead.
    // Small windows keep it under Tips like everything else in the tab.
    public bool ShowHiddenToggle => HiddenCount > 0
        && (IsSearching || (SelectedTab is { HidesCards: false, Sections.Count: > 0 }));

    public bool IsFiltered =>
        RiskFilter.Value is not null ||
        ImpactFilter.Value is not null ||
        StateFilter.Value is not null ||
        NeedsRebootOnly ||
        NewOnly;

    // How many of the filters IsFiltered looks at are on, for the button's count.
    public int ActiveFilterCount =>
        (RiskFilter.Value is not null ? 1 : 0) +
        (ImpactFilter.Value is not null ? 1 : 0) +
        (StateFilter.Value is not null ? 1 : 0) +
        (NeedsRebootOnly ? 1 : 0) +
        (NewOnly ? 1 : 0);
    public string FilterButtonText => ActiveFilterCount == 0
        ? Loc.T("Filter")
        : Loc.T($"Filter ({ActiveFilterCount})");

    public string SortButtonText => Sort.Value == CardSort.Recommended
        ? Loc.T("Sort")
        : Loc.T($"Sort: {Sort.Label}");

    [RelayCommand]
    private void SetSort(FilterOption<CardSort> option)
    {
        if (option is not null)
        {
            Sort = option;
        }
    }

    // Back to everything shown: no search, each list at its own default.
    // Batched so the result appears once, not once per setting cleared.
    [RelayCommand]
    public void ClearFilters()
    {
        _ready = false;
        SearchText = string.Empty;
        RiskFilter = RiskOptions[0];
        ImpactFilter = ImpactOptions[0];
        StateFilter = StateOptions[0];
        NeedsRebootOnly = false;
        NewOnly = false;
        _ready = true;
        Rebuild();
    }

    private bool Available(TweakCardViewModel c) => c.IsChecking || (c.IsAvailable && _store.IsShown(c));

    // The cards of one tab. The empty tab value has no cards of its own.
    private IEnumerable<TweakCardViewModel> OnTab(TweakTab tab) =>
        tab != TweakTab.None
            ? _store.Cards.Where(c => c.Tweak.Tab == tab && _store.IsShown(c))
            : Array.Empty<TweakCardViewModel>();

    private IEnumerable<TweakCardViewModel> OnTab(TweakTabViewModel tab)
        => tab.CardTabs.SelectMany(OnTab);

    private bool Shown(TweakCardViewModel c)
    {
        if (!ShowUnsupported)
        {
            return Available(c);
        }

        // Unsupported cards appear only where they can be read. An old OS says
        // so under the title; a different PC has nothing useful to show.
        return !c.Tweak.Flags.HasFlag(TweakFlags.RequiresWindows11) || Available(c);
    }

    private void Rebuild()
    {
        if (!_ready)
        {
            return;
        }

        foreach (var tab in AllTabs)
        {
            tab.Count = OnTab(tab).Count(Available);
        }

        HiddenNoticeText = _hiddenNotice?.Invoke();
        List<TweakTabViewModel> tabs = AllTabs
            .Where(t => t.HasTools || t.Count > 0
                || (ShowUnsupported && OnTab(t).Any(c => !c.Tweak.Flags.HasFlag(TweakFlags.RequiresWindows11))))
            .ToList();
        if (!VisibleTabs.SequenceEqual(tabs))
        {
            VisibleTabs = tabs;
        }

        if (SelectedTab is not null && !tabs.Contains(SelectedTab))
        {
            SelectedTab = tabs.FirstOrDefault();
            return;
        }

        HiddenCount = AllTabs.SelectMany(OnTab).Count(c => !Available(c) && !c.Tweak.Flags.HasFlag(TweakFlags.RequiresWindows11));
        // One group per tab section. Searching spans every tab in a single
        // section and reads "Results".
        var visible = new List<TweakCardViewModel>();
        var groups = new List<CardSection>();
        var anyCard = false;

        if (IsSearching)
        {
            // A search spans every tab.
            var query = TweakSearch.Fold(SearchText);
            List<TweakCardViewModel> matched = AllTabs.SelectMany(OnTab).Distinct()
                .Where(c => TweakSearch.Matches(query, c)).Where(Shown).ToList();
            anyCard = true;
            List<TweakCardViewModel> all = Sorted(matched.Where(Passes).ToList()).ToList();
            Sync(_results.Cards, all);
            visible.AddRange(all);
            if (all.Count > 0)
            {
                groups.Add(_results);
            }
        }
        else if (SelectedTab is { HidesCards: false } tab)
        {
            foreach (var section in tab.Sections)
            {
                List<TweakCardViewModel> matched = OnTab(section.CardTab)
                    .Where(c => !section.Hidden.Contains(c.Id))
                    .Where(Shown).ToList();
                anyCard |= matched.Count > 0;
                List<TweakCardViewModel> all = Sorted(matched.Where(Passes).ToList()).ToList();
                Sync(section.Cards, all);
                visible.AddRange(all);
                if (all.Count > 0)
                {
                    groups.Add(section);
                }
            }
        }

        // A filter removing every card must not read as an empty folder, so
        // NothingMatches only fires where cards were actually searched.
        NothingMatches = visible.Count == 0 && anyCard;
        Sync(Cards, visible);
        if (!VisibleSections.SequenceEqual(groups))
        {
            VisibleSections = groups;
        }

        OnPropertyChanged(nameof(IsFiltered));
        OnPropertyChanged(nameof(ActiveFilterCount));
        OnPropertyChanged(nameof(FilterButtonText));
        OnPropertyChanged(nameof(SortButtonText));
        OnPropertyChanged(nameof(ShowFilters));
        OnPropertyChanged(nameof(ShowToolbar));
        OnPropertyChanged(nameof(ShowHiddenToggle));
    }

    private bool Passes(TweakCardViewModel c)
    {
        if (RiskFilter.Value is { } risk && c.EffectiveRisk != risk)
        {
            return false;
        }

        if (ImpactFilter.Value is { } impact && c.Tweak.Impact != impact)
        {
            return false;
        }

        if (StateFilter.Value is { } state && (state == CardState.Applied) != c.IsOn)
        {
            return false;
        }

        return (!NeedsRebootOnly || c.NeedsReboot)
            && (!NewOnly || c.IsNew);
    }

    private IEnumerable<TweakCardViewModel> Sorted(List<TweakCardViewModel> cards) => Sort.Value switch
    {
        CardSort.Name => cards.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase),
        CardSort.Impact => cards.OrderBy(c => c.Tweak.Impact),
        CardSort.Risk => cards.OrderBy(c => c.EffectiveRisk),
        CardSort.Newest => cards.OrderByDescending(c => c.Tweak.Added),
        _ => cards,
    };

    private static void Sync(ObservableCollection<TweakCardViewModel> target, IEnumerable<TweakCardViewModel> items)
    {
        // A scan reports as it goes, and a rebuild would otherwise fire on
        // each one. Leaving the list alone in that case avoids that.
        var all = items.ToList();
        if (target.SequenceEqual(all))
        {
            return;
        }

        target.Clear();
        foreach (var card in all)
        {
            target.Add(card);
        }
    }
}
