/*
 * Runs the main window: picks the shell mode, builds the sidebar from the pages, turns page and
 * card events into navigation and panel changes, and shows the banners the background watchers
 * raise. The constructor fixes the mode to return to after onboarding and groups the sidebar pages
 * into sections. StartAsync must run once after construction: it starts the background checks,
 * shows the first page, then runs the start-up work in order. Shutdown cancels the shared stop
 * token, and every navigation goes through NavigateAsync and ShowAsync, which track CurrentPage
 * and the sidebar's current item.
 */
using GarteVia.Core.Engine;
using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Cards;
using GarteVia.Presentation.Pages;
using GarteVia.Presentation.QuickOptimise;
using GarteVia.Presentation.Services;
using GarteVia.Presentation.Updates;
using GarteVia.Presentation.Upgrade;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation;

/// <summary>The main window's shell: its mode, navigation, panels and banners.</summary>
public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>The layers a click on their dimmed background closes.</summary>
    public enum Scrim { Palette, Configure, Upgrade, Quick, Update, Details, NavMenu }

    /// <summary>The sidebar groups, each named after the page it starts at; the pages follow in their own order.</summary>
    private static readonly Dictionary<string, string> SectionTitles = new(StringComparer.Ordinal)
    {
        ["dashboard"] = "Optimise",
        ["my-games"] = "Games",
        ["debloat"] = "System",
    };

    private readonly TweakCardStore _cards;
    private readonly TweakEngine _engine;
    private readonly SettingsStore _settings;
    /// <summary>
    /// The mode onboarding hands over to, fixed at construction; the "welcome" target and the
    /// onboarding Completed event both rely on it.
    /// </summary>
    private readonly ShellMode _afterOnboarding;
    /// <summary>
    /// Cancelled by Shutdown; of the background checks, only the plan-end check is given its token.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Set by the first Shutdown so that later calls return at once and ShuttingDown is raised only
    /// one time.
    /// </summary>
    private bool _shutDown;

    public ShellViewModel(ISystemSnapshot system, TweakCardStore cards, OperationRunner runner, ResultPresenter results,
        OnboardingViewModel onboarding, IReadOnlyList<PageViewModel> pages, bool eulaAccepted, TweakEngine engine,
        SettingsStore settings)
    {
        // Only these two are null-checked; the other constructor arguments are used as given.
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(cards);
        _cards = cards;
        _engine = engine;
        _settings = settings;
        Runner = runner;
        Results = results;
        Onboarding = onboarding;
        Pages = pages;
        // In Safe Mode the engine changes nothing, so only the backups (to undo) are of use there.
        _afterOnboarding = system.Current?.Boot.IsSafeMode == true ? ShellMode.SafeModeRestore : ShellMode.Main;
        // Without an accepted EULA the window opens on onboarding, and Completed later switches it
        // to the stored mode.
        Mode = eulaAccepted ? _afterOnboarding : ShellMode.Onboarding;
        onboarding.Completed += (_, _) => Mode = _afterOnboarding;

        // A new group starts at the first sidebar page and at every page whose key is a section
        // title; any other page joins the group before it. For pages dashboard, a, my-games, b
        // this gives [dashboard, a] and [my-games, b]. A first group whose key has no title is
        // named after its first page's title.
        List<(string Key, List<NavItem> Items)> groups = [];
        foreach (var page in pages.Where(p => p.ShowInSidebar && !p.IsFooter))
        {
            if (groups.Count == 0 || SectionTitles.ContainsKey(page.Key))
                groups.Add((page.Key, []));
            groups[^1].Items.Add(new NavItem(page));
        }
        // Collapsed groups are read once here; a section starts expanded unless its key is listed,
        // and SaveExpanded records later changes.
        var collapsed = settings.Load().CollapsedNavGroups;
        Sections = [.. groups.Select(g => new NavSection(g.Key, Loc.T(SectionTitles.GetValueOrDefault(g.Key, g.Items[0].Title)),
            g.Items, !collapsed.Contains(g.Key), SaveExpanded))];
        // Footer pages become footer items whatever their ShowInSidebar value says.
        FooterItems = [.. pages.Where(p => p.IsFooter).Select(p => new NavItem(p))];

        // Every page's navigation request goes through NavigateCommand, so page targets accept the
        // same strings NavigateAsync does.
        foreach (var page in pages)
            page.NavigateRequested += (_, target) => NavigateCommand.Execute(target);
        foreach (var page in pages.OfType<SettingsViewModel>())
            page.ShowWelcomeRequested += (_, _) => NavigateCommand.Execute("welcome");
        cards.DetailsRequested += (_, card) => OpenDetails(card);
        cards.ConfigureRequested += (_, card) => { Configuring = card; IsConfiguring = true; };
        cards.UpgradeRequested += (_, tier) => OpenUpgrade(tier);
        // The palette gets PaletteEntries as a delegate rather than a built list.
        Palette = new CommandPaletteViewModel(cards, PaletteEntries, OpenTweakAsync, OpenNotIncludedAsync);
    }

    /// <summary>
    /// Optional collaborators set at creation; each use below checks for null and skips the feature
    /// when one is missing.
    /// </summary>
    public IDialogPresenter? Dialogs { get; init; }
    public GameBoostViewModel? GameBoost { get; init; }
    public UpgradeViewModel? UpgradeScreen { get; init; }
    public QuickOptimiseViewModel? QuickOptimiseScreen { get; init; }
    /// <summary>Null when there are no update sources.</summary>
    public UpdateViewModel? UpdateScreen { get; init; }
    public ChangedBackWatcher? ChangedBack { get; init; }
    public WeeklyClean? WeeklyClean { get; init; }
    public DriverNotice? DriverNotice { get; init; }
    public PlanEnd? PlanEnd { get; init; }
    public ChristmasViewModel? Christmas { get; init; }

    public OperationRunner Runner { get; }
    public ResultPresenter Results { get; }
    public OnboardingViewModel Onboarding { get; }
    public IReadOnlyList<PageViewModel> Pages { get; }
    public IReadOnlyList<NavSection> Sections { get; }
    public IReadOnlyList<NavItem> FooterItems { get; }
    public CommandPaletteViewModel Palette { get; }

    /// <summary>Run once by <see cref="StartAsync"/>, in the order added; a failing item is logged and the rest still run.</summary>
    public List<Func<Task>> StartupWork { get; } = [];

    /// <summary>Raised once, by the first <see cref="Shutdown"/>.</summary>
    public event EventHandler? ShuttingDown;

    /// <summary>
    /// IsMain is derived from Mode, so it is announced whenever Mode changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsMain))]
    public partial ShellMode Mode { get; private set; }

    public bool IsMain => Mode == ShellMode.Main;

    [ObservableProperty] public partial PageViewModel? CurrentPage { get; private set; }
    [ObservableProperty] public partial TweakCardViewModel? Details { get; private set; }
    [ObservableProperty] public partial bool IsDetailsOpen { get; private set; }
    [ObservableProperty] public partial TweakCardViewModel? Configuring { get; private set; }
    [ObservableProperty] public partial bool IsConfiguring { get; private set; }
    [ObservableProperty] public partial bool IsNavMenuOpen { get; private set; }
    [ObservableProperty] public partial IReadOnlyList<Banner> Banners { get; private set; } = [];

    /// <summary>Shows the first page, runs the start-up work and starts the checks that run in the background.</summary>
    public async Task StartAsync()
    {
        // The changed-back check, the weekly clean and the plan-end check are started without
        // being awaited; GuardedAsync logs their failures instead of letting them go unobserved.
        if (ChangedBack is { } changedBack)
        {
            changedBack.PropertyChanged += (_, _) => UpdateBanners();
            _ = GuardedAsync("Start-up: the changed-back check", changedBack.CheckAppliedAsync);
        }
        // Banners are rebuilt whenever the results or the changed-back watcher report a change,
        // and once now so the first state shows.
        Results.PropertyChanged += (_, _) => UpdateBanners();
        UpdateBanners();
        if (QuickOptimiseScreen is { } quick)
            quick.NavigateRequested += (_, target) => NavigateCommand.Execute(target);
        if (WeeklyClean is { } weekly)
            _ = GuardedAsync("Start-up: the weekly clean", weekly.RunIfDueAsync);
        if (PlanEnd is { } planEnd)
            _ = GuardedAsync("The plan-end check", () => planEnd.RunAsync(_stop.Token));

        // In Safe Mode the first page is the backups, since undoing is the only thing of use
        // there.
        await NavigateAsync(Mode == ShellMode.SafeModeRestore ? "backups" : "dashboard");
        // Start-up items run one after another, each awaited before the next begins.
        foreach (var work in StartupWork)
            await GuardedAsync("Start-up", work);
        await GuardedAsync("Start-up: undo from the backups journal", _cards.ShowUndoFromJournalAsync);
        await GuardedAsync("Start-up: checking the tweaks", () => _cards.RefreshAsync());
        // Runs after the journal and refresh steps even when they failed, because GuardedAsync
        // swallows their exceptions.
        _cards.MarkUndoKnown();
    }

    /// <summary>
    /// Catches every exception except OutOfMemoryException, cancellation included, and only logs
    /// its type and message.
    /// </summary>
    private static async Task GuardedAsync(string what, Func<Task> work)
    {
        try { await work(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { PerformanceLog.Write($"{what} stopped ({ex.GetType().Name}: {ex.Message})."); }
    }

    /// <summary>Stops the background checks and tells everyone the window is going; later calls do nothing.</summary>
    public void Shutdown()
    {
        if (_shutDown)
            return;
        _shutDown = true;
        _stop.Cancel();
        // The current page is told it is hidden before ShuttingDown is raised.
        CurrentPage?.OnHidden();
        ShuttingDown?.Invoke(this, EventArgs.Empty);
    }

    public void OpenUpgrade(TweakTier tier) => UpgradeScreen?.Open(tier);

    /// <summary>Goes to a page by key, or to "quick-optimise", "welcome", "tweak:&lt;id&gt;" or "search:&lt;words&gt;".</summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task NavigateAsync(string? target)
    {
        // The narrow-window menu closes for every target, even one that matches nothing.
        IsNavMenuOpen = false;
        if (target == "quick-optimise")
        {
            if (QuickOptimiseScreen is { } quick)
                await quick.OpenAsync();
        }
        else if (target == "welcome")
        {
            Onboarding.Restart();
            Mode = ShellMode.Onboarding;
        }
        else if (target?.StartsWith("tweak:", StringComparison.Ordinal) == true)
        {
            // A malformed id or an id with no card does nothing.
            if (TweakId.TryParse(target["tweak:".Length..], out var id) && _cards.Find(id) is { } card)
                await OpenTweakAsync(card);
        }
        else if (target?.StartsWith("search:", StringComparison.Ordinal) == true)
        {
            // The rest of the target becomes the palette's search text: "search:dns" opens it with
            // "dns".
            Palette.Open(target["search:".Length..]);
        }
        else if (Pages.FirstOrDefault(p => p.Key == target) is { } page)
        {
            await ShowAsync(page);
        }
    }

    private async Task ShowAsync(PageViewModel page)
    {
        // Showing the page already current returns early, so OnShownAsync is not run again for it.
        if (page == CurrentPage)
            return;
        CurrentPage?.OnHidden();
        CurrentPage = page;
        // Only the item for this page is marked current; a page with no sidebar or footer item
        // leaves every item unmarked.
        foreach (var item in Sections.SelectMany(s => s.Items).Concat(FooterItems))
            item.IsCurrent = item.Page == page;
        // Not awaited: the checks of what is in view finish in their own time.
        _ = _cards.SetInView(page.TweaksInView, page.Title);
        await page.OnShownAsync();
    }

    /// <summary>Opens the tab a card lives on, then its details.</summary>
    private async Task OpenTweakAsync(TweakCardViewModel card)
    {
        // The first tweak page with a tab holding the card's tab is selected and shown; with no
        // such page the details open over the page already showing.
        if (Pages.OfType<TweakPageViewModel>().FirstOrDefault(p => p.AllTabs.Any(t => t.CardTabs.Contains(card.Tweak.Tab))) is { } page)
        {
            page.SelectTabFor(card.Tweak.Tab);
            await ShowAsync(page);
        }
        OpenDetails(card);
    }

    private async Task OpenNotIncludedAsync(NeverIncludeItem item)
    {
        // An item pointing at a known tweak opens that tweak; otherwise the reason is shown in a
        // dialog whose only button is OK.
        if (TweakId.TryParse(item.SeeAlsoTweakId, out var id) && _cards.Find(id) is { } card)
            await OpenTweakAsync(card);
        else if (Dialogs is { } dialogs)
            await dialogs.ShowAsync(new DialogModel(Loc.T(item.Item), Loc.T(item.Reason), [], string.Empty, null, Loc.T("OK")),
                CancellationToken.None);
    }

    private void OpenDetails(TweakCardViewModel card)
    {
        Details = card;
        IsDetailsOpen = true;
    }

    /// <summary>
    /// Built from the pages as they are now: each page, each tab of a tweak page, each settings
    /// row, then the optional tools and the welcome entry.
    /// </summary>
    private IReadOnlyList<PaletteItem> PaletteEntries()
    {
        List<PaletteItem> entries = [];
        foreach (var page in Pages)
        {
            entries.Add(new(PaletteKind.Page, page.Title, page.Subtitle ?? string.Empty, page.Icon ?? string.Empty, () => ShowAsync(page)));
            if (page is TweakPageViewModel tweaks)
                entries.AddRange(tweaks.AllTabs.Select(tab => new PaletteItem(PaletteKind.Tab, tab.Title, page.Title, tab.Icon,
                    () => { tweaks.SelectTab(tab.Key); return ShowAsync(page); })));
        }
        // Every settings row opens the Settings page itself; its choices go into the entry's
        // keywords for searching.
        foreach (var settings in Pages.OfType<SettingsViewModel>())
            entries.AddRange(SettingRows(settings).Select(row => new PaletteItem(PaletteKind.Setting, row.Title, settings.Title, settings.Icon,
                () => ShowAsync(settings), row.Keywords)));
        if (QuickOptimiseScreen is { } quick)
            entries.Add(new(PaletteKind.Tool, QuickOptimiseViewModel.Title, QuickOptimiseViewModel.Subtitle, "zap", quick.OpenAsync));
        if (UpdateScreen is { } updates)
            entries.Add(new(PaletteKind.Tool, Loc.T("Check for updates now"), updates.LastCheckText, "rotate-cw", () => updates.CheckNowCommand.ExecuteAsync(null)));
        if (UpgradeScreen is { } upgrade)
            entries.Add(new(PaletteKind.Tool, upgrade.Title, upgrade.Subtitle, "rocket", () => { upgrade.Open(); return Task.CompletedTask; }));
        entries.Add(new(PaletteKind.Tool, Loc.T("Show the welcome again"), string.Empty, "info", () => NavigateAsync("welcome")));
        return entries;
    }

    /// <summary>The settings the Settings page shows, under the labels it shows them by (its choices are their keywords).</summary>
    private static IEnumerable<(string Title, IReadOnlyList<string>? Keywords)> SettingRows(SettingsViewModel s)
    {
        yield return (Loc.T("Theme"), s.ThemeChoices);
        yield return (Loc.T("Animations"), s.AnimationChoices);
        yield return (Loc.T("Low-end mode"), null);
        if (s.ShowChristmasRow)
            yield return (Loc.T("Christmas look"), null);
        if (s.HasLanguages)
            yield return (Loc.T("Language"), [.. s.Languages.Select(l => l.NativeName)]);
        yield return (Loc.T("Re-apply tweaks Windows changes back"), null);
        if (s.ShowTweakOptions)
        {
            yield return (Loc.T("Show Extreme tweaks"), null);
            yield return (Loc.T("Show experimental tweaks"), null);
        }
        yield return (Loc.T("Start with Windows"), null);
        if (s.HasUpdates)
            yield return (Loc.T("Check for updates"), null);
        yield return (Loc.T("Licence"), [s.LicenceKeyLinkText]);
        if (s.IsDeveloperBuild)
        {
            yield return (Loc.T("Preview as"), [Loc.T("Free"), Loc.T("Plus"), Loc.T("Premium")]);
            yield return (Loc.T("AI developer token"), null);
        }
    }

    /// <summary>
    /// The settings are read fresh before saving, so only the collapsed list changes and other
    /// saved values are kept.
    /// </summary>
    private void SaveExpanded(NavSection section)
    {
        var saved = _settings.Load();
        // Expanding removes the section key from the collapsed list; collapsing appends it to the
        // end.
        _settings.Save(saved with
        {
            CollapsedNavGroups = section.IsExpanded
                ? [.. saved.CollapsedNavGroups.Where(k => k != section.Key)] : [.. saved.CollapsedNavGroups, section.Key],
        });
    }

    /// <summary>
    /// The whole list is rebuilt in a fixed order each time: changed back, game reset, driver, then
    /// restart.
    /// </summary>
    private void UpdateBanners()
    {
        List<Banner> banners = [];
        if (ChangedBack is { IsVisible: true } back)
            banners.Add(new(back.Title, back.Message, BannerKind.Warning, Loc.T("Apply again"), back.ReapplyCommand, true, "changed-back"));
        if (ChangedBack is { IsGameResetVisible: true } games)
            banners.Add(new(games.GameResetTitle, games.GameResetMessage, BannerKind.Info, Loc.T("Save them again"), games.SaveGamesAgainCommand, true, "game-reset"));
        if (DriverNotice is { IsVisible: true } driver)
            banners.Add(new(driver.Title, driver.Message, BannerKind.Info, Dismissible: true, Key: "driver"));
        // The restart banner has no key and no dismiss flag, so it stays until no restart is
        // needed.
        if (Results.RestartNeeded)
            banners.Add(new(Loc.T("Restart to finish"), Loc.T("Some changes take effect after Windows restarts."), BannerKind.Warning,
                Loc.T("Restart now"), RestartCommand));
        Banners = banners;
    }

    [RelayCommand]
    private void DismissBanner(Banner? banner)
    {
        // A null banner or an unknown key dismisses nothing, but the banners are still rebuilt.
        switch (banner?.Key)
        {
            case "changed-back": ChangedBack?.Dismiss(); break;
            case "game-reset": ChangedBack?.DismissGameReset(); break;
            case "driver": DriverNotice?.Dismiss(); break;
        }
        UpdateBanners();
    }

    /// <summary>
    /// The outcome of the restart request is shown through the result presenter.
    /// </summary>
    [RelayCommand]
    private async Task RestartAsync() => Results.Show(await _engine.RestartAsync());

    [RelayCommand]
    private void CloseDetails() => IsDetailsOpen = false;

    [RelayCommand]
    private void CloseConfigure() => IsConfiguring = false;

    [RelayCommand]
    private void CloseNavMenu() => IsNavMenuOpen = false;

    /// <summary>A click outside a layer closes it; the Quick Optimise sheet only when it may close.</summary>
    public void ScrimClicked(Scrim scrim, int clickCount)
    {
        // Each dimmed background closes only its own layer.
        switch (scrim)
        {
            case Scrim.Palette: Palette.Close(); break;
            case Scrim.Configure: IsConfiguring = false; break;
            case Scrim.Upgrade: UpgradeScreen?.CloseCommand.Execute(null); break;
            // The Quick Optimise sheet closes only when its close command can run; otherwise the
            // click is ignored.
            case Scrim.Quick when QuickOptimiseScreen?.CloseCommand.CanExecute(null) == true: QuickOptimiseScreen.CloseCommand.Execute(null); break;
            case Scrim.Update: UpdateScreen?.CloseCommand.Execute(null); break;
            case Scrim.Details: IsDetailsOpen = false; break;
            case Scrim.NavMenu: IsNavMenuOpen = false; break;
        }
    }
}
