using System.Diagnostics.CodeAnalysis;
using GarteVia.Core;
using GarteVia.Core.Cli;
using GarteVia.Core.Licensing;
using GarteVia.Core.Localization;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Presentation.Cards;
using GarteVia.Presentation.Services;
using GarteVia.Presentation.Upgrade;
using GarteVia.Presentation.Updates;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// Settings: theme and how Combo's Tweaks behaves. A footer page.
/// </summary>
public sealed partial class SettingsViewModel : PageViewModel
{
    /// <summary>
    /// The order of the Animations dropdown. AnimationChoices is built from this array, and the
    /// Animations setter looks labels up in it, so an entry missing here can never be chosen.
    /// </summary>
    private static readonly AppAnimations[] AnimationOrder = { AppAnimations.LikeWindows, AppAnimations.On, AppAnimations.Off };

    private readonly SettingsStore _store;
    private readonly IThemeService _theme;
    private readonly IShellActions _shell;
    private readonly ILicenceService _licence;
    /// <summary>
    /// While this is false, theme changes are neither applied nor saved. Without it, the first
    /// assignment of Theme would write straight back to the store.
    /// </summary>
    private readonly bool _ready;
    private readonly ExtremeTweaksSetting? _extreme;
    private readonly IDialogPresenter? _dialogs;
    private readonly ExperimentalTweaksSetting? _experimental;
    private readonly ChristmasViewModel? _christmas;
    private LicenceKeyEntry? _licenceEntry;

    /// <summary>
    /// Opens the first-run welcome again.
    /// </summary>
    public event EventHandler? ShowWelcomeRequested;

    public SettingsViewModel(SettingsStore store, IThemeService theme, IShellActions shell, ILicenceService licence,
        ExtremeTweaksSetting? extreme = null, IDialogPresenter? dialogs = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(licence);
        _store = store;
        _theme = theme;
        _shell = shell;
        _licence = licence;
        _extreme = extreme;
        _dialogs = dialogs;
        Themes = [AppTheme.Dark, AppTheme.Light, AppTheme.System];
        Theme = store.Load().Theme;
        Extreme = new ExtremeGuideViewModel(extreme);
        if (extreme is not null)
        {
            extreme.Changed += OnExtremeChanged;
        }

        licence.Changed += OnLicenceChanged;
        // From here on a theme change is applied and saved; the saved theme above was neither.
        _ready = true;
    }

    public override string Key => "settings";

    public override string Title => Loc.T("Settings");

    public override string Icon => "settings";

    public override string Subtitle => Loc.T("How Combo's Tweaks looks and behaves.");

    public override bool IsFooter => true;

    /// <summary>
    /// The theme choices, in the order they're offered.
    /// </summary>
    public IReadOnlyList<AppTheme> Themes { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ThemeChoice))]
    public partial AppTheme Theme { get; set; }

    /// <summary>
    /// The friendly name of a theme, in the current language.
    /// </summary>
    public static string ThemeLabel(AppTheme theme) => theme switch
    {
        AppTheme.Light => Loc.T("Light"),
        AppTheme.System => Loc.T("System"),
        _ => Loc.T("Dark"),
    };

    /// <summary>
    /// The same choices as their names, for a dropdown.
    /// </summary>
    public IReadOnlyList<string> ThemeChoices => [.. Themes.Select(ThemeLabel)];

    /// <summary>
    /// The name of the current theme; choosing a name switches to it (and saves it).
    /// </summary>
    public string ThemeChoice
    {
        get => ThemeLabel(Theme);
        set
        {
            // A dropdown can push null when its selection is cleared. The current theme is kept.
            if (value is null)
            {
                return;
            }

            // The match is on the label in the current language. It needs exactly one hit, so if
            // two themes share a translated name, the theme is left unchanged rather than guessed.
            var match = Themes.Where(t => ThemeLabel(t) == value).ToList();
            if (match.Count == 1)
            {
                Theme = match[0];
            }
        }
    }

    // Changing the theme: live, and remembered.
    partial void OnThemeChanged(AppTheme value)
    {
        if (!_ready)
        {
            return;
        }

        _theme.Apply(value);
        // The store is read fresh before saving, so settings changed elsewhere since this page
        // loaded aren't overwritten. Only Theme differs from what's on disk.
        _store.Save(_store.Load() with { Theme = value });
    }

    /// <summary>The guide to extreme tweaks.</summary>
    public ExtremeGuideViewModel Extreme { get; }

    [RelayCommand]
    private async Task ToggleExtremeAsync()
    {
        if (_extreme is null || _dialogs is null)
        {
            return;
        }

        // Hiding never asks for confirmation. Only showing goes through the warning dialog.
        if (_extreme.IsOn)
        {
            _extreme.Set(false);
            ExtremeMessage = Loc.T("Extreme tweaks are hidden again. Any you applied stay applied and visible, so you can undo them.");
            return;
        }

        var outcome = await _dialogs.ShowAsync(new DialogModel(
            Loc.T("Show extreme tweaks?"),
            Loc.T("Extreme tweaks switch off protections Windows turns on for good reasons, or change how the whole PC keeps time. Most players gain nothing measurable from them. They're here because people ask for them, and doing them through Combo's Tweaks is safer than a random script: every one is backed up and can be undone exactly."),
            new[] { new DialogSection(Loc.T("What can happen"), ExtremeGuide.DialogLines.Select(line => Loc.T(line)).ToList()) },
            Loc.T("Show extreme tweaks"), null, Loc.T("Cancel"),
            IsDanger: true,
            Loc.T("I've read this and I'll test them carefully"),
            UiConfirmationService.HighRiskWait,
            Footer: new[] { Loc.T("This only shows them. Nothing on your PC changes until you apply one.") }), CancellationToken.None);

        // All three conditions must hold: the primary button, the tick box, and the dialog kept
        // open for at least HighRiskWait. Closing early or pressing Cancel leaves the setting off.
        if (outcome.Button == DialogButton.Primary && outcome.Acknowledged && outcome.ShownFor >= UiConfirmationService.HighRiskWait)
        {
            _extreme.Set(true);
            ExtremeMessage = Loc.T("Extreme tweaks are now shown (purple badge). Each one still asks you to type I UNDERSTAND.");
        }
        else
        {
            ExtremeMessage = Loc.T("Not changed: extreme tweaks stay hidden.");
            // The switch may already have flipped when it was clicked. Raising the property again
            // makes it read IsOn and snap back to off.
            OnPropertyChanged(nameof(ShowExtremeTweaks));
        }
    }

    /// <summary>Whether extreme tweaks can be offered at all (the setting and dialogs are wired in).</summary>
    public bool CanShowExtreme => _extreme is not null && _dialogs is not null;

    /// <summary>Whether extreme tweaks are shown (else they're hidden).</summary>
    public bool ShowExtremeTweaks => _extreme?.IsOn ?? false;

    // When extreme tweaks are shown or hidden, the switch follows.
    private void OnExtremeChanged(object? sender, EventArgs e) => OnPropertyChanged(nameof(ShowExtremeTweaks));

    [ObservableProperty]
    public partial string? ExtremeMessage { get; private set; }

    /// <summary>
    /// The experimental tweaks setting; the switch follows it when it changes.
    /// </summary>
    public ExperimentalTweaksSetting? Experimental
    {
        get => _experimental;
        init
        {
            _experimental = value;
            if (value is not null)
            {
                // The handler captures this view model and stays attached for as long as the
                // setting lives. Nothing here removes it.
                value.Changed += (_, _) => OnPropertyChanged(nameof(ShowExperimentalTweaks));
            }
        }
    }

    /// <summary>Whether experimental tweaks are offered (a settings store is wired in).</summary>
    public bool CanShowExperimental => _experimental is not null;

    /// <summary>
    /// Whether the tweak options section below (Extreme tweaks and Experimental tweaks) is shown.
    /// Only when one of the two settings is reachable.
    /// </summary>
    public bool ShowTweakOptions => CanShowExtreme || CanShowExperimental;

    /// <summary>Whether experimental tweaks are shown on Advanced › Experimental.</summary>
    public bool ShowExperimentalTweaks => _experimental?.IsOn ?? false;

    [ObservableProperty]
    public partial string? ExperimentalMessage { get; private set; }

    [RelayCommand]
    private void ToggleExperimental()
    {
        if (_experimental is null)
        {
            return;
        }

        var show = !_experimental.IsOn;
        _experimental.Set(show);
        ExperimentalMessage = show
            ? Loc.T("Experimental tweaks are now shown on Advanced › Experimental.")
            : Loc.T("Experimental tweaks are hidden again. Any you turned on stay on and visible, so you can undo them.");
    }

    /// <summary>
    /// The festive look (snow, hat, countdown). Null in builds without the Christmas VM wired
    /// in, like the preview; the Appearance row and the preference are hidden there.
    /// </summary>
    public ChristmasViewModel? Christmas
    {
        get => _christmas;
        init
        {
            _christmas = value;
            if (value is not null)
            {
                value.PropertyChanged += (_, e) =>
                {
                    // Only these two properties change the row or the switch. Other changes on the
                    // Christmas view model are ignored.
                    if (e.PropertyName is nameof(ChristmasViewModel.IsSeason) or nameof(ChristmasViewModel.ShowLook))
                    {
                        OnPropertyChanged(nameof(ShowChristmasRow));
                        OnPropertyChanged(nameof(ChristmasLook));
                    }
                };
            }
        }
    }

    /// <summary>The Appearance row for the look: only during the season.</summary>
    public bool ShowChristmasRow => Christmas?.IsSeason ?? false;

    /// <summary>
    /// Whether the festive look is on.
    /// </summary>
    public bool ChristmasLook
    {
        get => Christmas?.Look.IsOn ?? false;
        set
        {
            var vm = Christmas;
            // Setting the value it already has does nothing, so no message appears when the
            // binding echoes the current state.
            if (vm is null || value == vm.Look.IsOn)
            {
                return;
            }

            vm.Look.Set(value);
            ChristmasMessage = value
                ? Loc.T("On: snow, the Santa hat and the countdown are back.")
                : Loc.T("Off. The Christmas sale card still shows on Home while the sale runs (Free plan only).");
            // ChristmasLook isn't an observable property, so the change has to be raised by hand
            // after Set.
            OnPropertyChanged(nameof(ChristmasLook));
        }
    }

    [ObservableProperty]
    public partial string? ChristmasMessage { get; private set; }

    /// <summary>
    /// The licence state, in one line.
    /// </summary>
    public string LicenceText
    {
        get
        {
            var state = _licence.State;
            return state.Status switch
            {
                LicenceStatus.DeveloperBuild when _licence.Preview is { } preview => Loc.T($"Developer build, previewing {Loc.T(TweakTiers.Display(preview))}: the app and the engine behave exactly as {Loc.T(TweakTiers.Display(preview))} would. Licence keys can't be activated in this build."),
                LicenceStatus.DeveloperBuild => Loc.T("Developer build: every feature is unlocked for testing (Premium). Licence keys can't be activated in this build."),
                LicenceStatus.Active when _licence.TimeLeft is { } timeLeft => Loc.T($"{state.Summary} · ends in {LicenceTime.Left(timeLeft)}"),
                LicenceStatus.Active => state.Summary,
                LicenceStatus.Expired when state.EndedTier is { } endedTier => Loc.T($"Free. {state.Message} Buy {Loc.T(TweakTiers.Display(endedTier))} to keep your {Loc.T(TweakTiers.Display(endedTier))} tweaks, or they're undone. Undo always works."),
                LicenceStatus.Expired => Loc.T($"Free. {state.Message} Tweaks you applied stay applied, and Undo always works."),
                _ => Loc.T("Free: the free tweaks, Quick Optimise, every Fix, backups and every undo."),
            };
        }
    }

    /// <summary>The link's label: aimed at Plus owners adding Premium until they own it.</summary>
    public string LicenceKeyLinkText
    {
        get
        {
            var state = _licence.State;
            // An Active licence below Premium gets the upgrade wording. Free, Expired, Developer
            // and Premium all get the plain label.
            return state is { Status: LicenceStatus.Active, Tier: < TweakTier.Premium }
                ? Loc.T("Enter a Premium key (Plus owners pay only the difference)")
                : Loc.T("Enter a licence key");
        }
    }

    /// <summary>
    /// The key field and its Verify button, as they appear when the link is opened.
    /// </summary>
    public LicenceKeyEntry Licence => _licenceEntry ??= new LicenceKeyEntry(_licence);

    private void OnLicenceChanged(object? sender, EventArgs e) => RaiseLicenceChanged();

    /// <summary>
    /// One licence event can change every member listed here, so they are all refreshed together.
    /// </summary>
    private void RaiseLicenceChanged()
    {
        OnPropertyChanged(nameof(LicenceText));
        OnPropertyChanged(nameof(LicenceKeyLinkText));
        OnPropertyChanged(nameof(PreviewTier));
        OnPropertyChanged(nameof(IsPreviewFree));
        OnPropertyChanged(nameof(IsPreviewPlus));
        OnPropertyChanged(nameof(IsPreviewPremium));
    }

    /// <summary>
    /// The Privacy section's text.
    /// </summary>
    public string PrivacyStatement => Loc.T("Combo's Tweaks only reads and changes the settings each tweak needs. It never reads or uploads your personal files, has no telemetry, and makes no hidden network calls. Each time you open it, unless you turn off Settings › Check for updates, it downloads a small file signed by Combo's Tweaks from app-updates.example to see whether a newer version is out; it sends nothing about you or your PC, and a new version is downloaded only when you press Update now. Otherwise it only uses the network for what you start: the ping, DNS speed and bufferbloat tests, the DNS check after you change DNS, Network Repair, official downloads on Resources, Intel's PresentMon for Measure FPS (from GitHub, when you press Get PresentMon), and Ask Combo AI (every plan), which sends your question (and, if you allow it, a short summary of this PC's hardware, no names or addresses) with your licence key, or in Free a random install ID this app made, to Combo's Tweaks' AI server only when you press Send. The server doesn't keep or log questions; it counts free questions per internet connection by a salted hash of the IP address, never the address itself. Licence keys are checked offline. Backups and logs stay on this PC in the Combo's Tweaks folder under ProgramData.");

    /// <summary>The token a developer build sends with Ask Combo AI. Only saved in developer
    /// builds; empty clears it.</summary>
    public string AiDevToken
    {
        get => _store.Load().AiDevToken ?? string.Empty;
        set
        {
            // Outside developer builds, the setter ignores every value. An unchanged value also
            // skips the save.
            if (!IsDeveloperBuild || value == AiDevToken)
            {
                return;
            }

            // A blank or whitespace-only token is stored as null, and any other token is trimmed.
            // For example, "  abc " is saved as "abc".
            _store.Save(_store.Load() with { AiDevToken = string.IsNullOrWhiteSpace(value) ? null : value.Trim() });
            OnPropertyChanged(nameof(AiDevToken));
        }
    }

    [RelayCommand]
    private void OpenLogs() => _shell.OpenLogsFolder();

    /// <summary>
    /// Other Settings options (Start with Windows, export, admin status); Null in builds
    /// without them (the preview), and each such row is hidden.
    /// </summary>
    public SettingsExtras? Extras { get; init; }

    /// <summary>
    /// Whether this is a developer build; only then can each plan be previewed.
    /// </summary>
    public bool IsDeveloperBuild => _licence.State.Status == LicenceStatus.DeveloperBuild;

    /// <summary>
    /// The plan to show in the app (Free, Plus or Premium); its cards, tabs, Upgrade screen and
    /// greying follow it so every screen can be checked.
    /// </summary>
    public TweakTier PreviewTier
    {
        // No preview means Premium, the full developer build.
        get => _licence.Preview ?? TweakTier.Premium;
        set
        {
            if (IsDeveloperBuild && PreviewTier != value)
            {
                // Choosing Premium stores null rather than Premium, so the getter round-trips and
                // "no preview" and "Premium" stay one state.
                _licence.Preview = value == TweakTier.Premium ? null : value;
            }
        }
    }

    /// <summary>Preview radio: the plan is Free.</summary>
    public bool IsPreviewFree
    {
        get => PreviewTier == TweakTier.Free;
        // Radio buttons also send false to the one being unchecked. Only true changes the plan, so
        // the setters don't fight each other.
        set { if (value) { PreviewTier = TweakTier.Free; } }
    }

    /// <summary>Preview radio: the plan is Plus.</summary>
    public bool IsPreviewPlus
    {
        get => PreviewTier == TweakTier.Plus;
        set { if (value) { PreviewTier = TweakTier.Plus; } }
    }

    /// <summary>Preview radio: the plan is Premium (everything).</summary>
    public bool IsPreviewPremium
    {
        get => PreviewTier == TweakTier.Premium;
        set { if (value) { PreviewTier = TweakTier.Premium; } }
    }

    /// <summary>The caption: the preview is free and doesn't apply anything.</summary>
    public string PreviewNote => Loc.T("Shows the app exactly as each plan would, including locked cards and the Upgrade screen. Nothing is bought, and it resets when the app restarts.");

    /// <summary>
    /// The Start with Windows card, if wired in.
    /// </summary>
    private TweakCardViewModel? StartupCard => Extras?.Cards.Cards
        .FirstOrDefault(c => c.Id.Value == AppSettingsTweaks.StartWithWindows.Id.Value);

    /// <summary>
    /// Whether 'Start with Windows' is possible: the 'Run under my account' tweak can be applied, or
    /// it's already applied (then pressing again undoes it).
    /// </summary>
    public bool CanStartWithWindows
    {
        get
        {
            var card = StartupCard;
            // HasUndo keeps the button usable when the tweak is already applied, so it can still
            // be turned off even where IsSupported is false.
            return card is not null && (card.IsSupported || card.HasUndo);
        }
    }

    /// <summary>Whether Combo's Tweaks already starts with Windows (shown on the Start with Windows button).</summary>
    public bool StartWithWindows => StartupCard?.IsOn ?? false;

    [ObservableProperty]
    public partial string? StartupMessage { get; private set; }

    [RelayCommand]
    private async Task ToggleStartWithWindowsAsync()
    {
        var card = StartupCard;
        // Without a readable executable path, there's no location to register, so nothing is
        // attempted.
        if (card is null || Extras?.ExePath() is not { } exe)
        {
            StartupMessage = Loc.T("Combo's Tweaks' location couldn't be read, so it can't add itself to startup.");
            OnPropertyChanged(nameof(StartWithWindows));
            return;
        }

        // A status that hasn't been looked at yet would wrongly show the card as off.
        try
        {
            // WaitAsync only stops waiting after ReadTimeout. The check itself may still finish
            // later, and the code carries on with the card's current state.
            await Extras.Cards.EnsureCheckedAsync([card.Id], true).WaitAsync(Background.ReadTimeout);
        }
        catch (TimeoutException)
        {
            // Go on with what the card shows now.
        }

        // This is read after the check, so it reflects the real applied state rather than a card
        // that hasn't been looked at yet.
        var wasOn = card.HasUndo;
        if (!wasOn)
        {
            // Find picks the choice that matches this executable's path. It returns null when the
            // path doesn't fit any choice.
            card.SelectedChoice = card.Tweak.Choice?.Find(exe); // 'Run under my account', at Combo's Tweaks' own location

            if (card.SelectedChoice is null)
            {
                StartupMessage = Loc.T("Combo's Tweaks can't add itself to startup from here. Keep its file name starting with GarteVia and put it in a normal folder such as C:\\Tools, then try again.");
                OnPropertyChanged(nameof(StartWithWindows));
                return;
            }
        }

        await card.ToggleCommand.ExecuteAsync(null);
        // The message is based on the state after the toggle, giving three cases: now on, was on
        // and now off, or turning on failed.
        StartupMessage = card.HasUndo
            ? Loc.T("Combo's Tweaks now starts in the tray when you sign in.")
            : wasOn ? Loc.T("Combo's Tweaks no longer starts with Windows.") : Loc.T("Start with Windows wasn't turned on.");
        OnPropertyChanged(nameof(StartWithWindows));
    }

    [ObservableProperty]
    public partial string? ExportMessage { get; private set; }

    /// <summary>
    /// Asks where to save, then saves a text file of everything Combo's Tweaks knows about this PC:
    /// the same report as the CLI's debug report (with per-tweak status lines) plus the recent log
    /// lines, with user names and addresses removed.
    /// </summary>
    [RelayCommand]
    private async Task ExportDebugLogsAsync()
    {
        var extras = Extras;
        if (extras is null)
        {
            return;
        }

        try
        {
            // Reading system info (BitLocker, Secure Boot) can take a few seconds, off the UI thread.
            if (!extras.System.IsComplete)
            {
                // Completing the system info is skipped once it's already complete, so only the
                // first export pays for the slow reads.
                await Background.RunAsync("Reading BitLocker", () => extras.System.Complete(), Background.ReadTimeout);
            }

            var system = extras.System.Current;
            var statuses = extras.Cards.Cards
                .Select(c => (c.Tweak, c.IsChecking ? "Not checked yet (its page wasn't opened)" : c.StatusKind.ToString())).ToList();
            var now = extras.Time.GetUtcNow();
            var performance = PerformanceLog.Recent(); // sync file read (a few KB), fine here
            var report = await Background.RunAsync("Preparing the debug report",
                () => DebugReport.Build(system, statuses, DebugReport.ReadLogTail(extras.Store, extras.Paths, 400), now, performance), Background.ReadTimeout);

            var path = await extras.Saver.SaveTextAsync(
                $"GarteVia-debug-{now:yyyyMMdd-HHmm}.txt",
                Loc.T("Text file") + " (*.txt)|*.txt", report);

            // A null path means the save dialog was cancelled.
            ExportMessage = path is null
                ? Loc.T("Not saved.")
                : Loc.T("Saved. Attach this file to your email to support (user names and addresses are removed).");
        }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException)
        {
            // The message line is the whole feedback.
            ExportMessage = Loc.T($"The debug report couldn't be made: {e.Message}");
        }
    }

    /// <summary>Opens a new email to support.</summary>
    [RelayCommand]
    private void ReportBug()
    {
        _shell.OpenMail(ProductInfo.SupportEmail);
    }

    /// <summary>The support address shown in Settings.</summary>
    public string SupportEmail => ProductInfo.SupportEmail;

    /// <summary>
    /// Whether the quieter mode is on (plain window background, shorter animations). It's used at
    /// startup, before this page is shown, so it shows after a restart.
    /// </summary>
    public bool LowEndMode
    {
        get => _store.Load().LowEndMode;
        set
        {
            // The comparison is against the stored value, so repeated bindings don't rewrite the
            // file or reset the message.
            if (value == LowEndMode)
            {
                return;
            }

            _store.Save(_store.Load() with { LowEndMode = value });
            OnPropertyChanged(nameof(LowEndMode));
            LowEndMessage = value
                ? Loc.T("On. The next time you open Combo's Tweaks, the window has a plain background and app animations are reduced.")
                : Loc.T("Off. Animations and the window background come back the next time you open Combo's Tweaks.");
        }
    }

    [ObservableProperty]
    public partial string? LowEndMessage { get; private set; }

    private static string AnimationName(AppAnimations animations) => animations switch
    {
        AppAnimations.On => Loc.T("On"),
        AppAnimations.Off => Loc.T("Off"),
        _ => Loc.T("Like Windows"),
    };

    /// <summary>The choices of 'Animations', in the order they're offered.</summary>
    public IReadOnlyList<string> AnimationChoices { get; } = AnimationOrder.Select(AnimationName).ToList();

    /// <summary>
    /// How much Combo's Tweaks animates things like the progress spinner.
    /// </summary>
    public string Animations
    {
        get => AnimationName(_store.Load().Animations);
        set
        {
            // The lookup uses the label in the current language, and null is rejected before
            // anything is saved.
            var animations = AnimationOrder.FirstOrDefault(a => AnimationName(a) == value);
            if (value is null || animations == _store.Load().Animations)
            {
                return;
            }

            _store.Save(_store.Load() with { Animations = animations });
            // The new setting is applied live as well as saved, unlike low-end mode, which waits
            // for a restart.
            _theme.ApplyAnimations(animations);
            OnPropertyChanged(nameof(Animations));
        }
    }

    /// <summary>
    /// The languages to offer as choices (Settings hides the choice when there's only one to
    /// offer). Empty and with no choice shown in builds without languages wired in, like the
    /// preview.
    /// </summary>
    public IReadOnlyList<AppLanguage> Languages { get; init; } = [];

    /// <summary>Whether there's a choice of language to show at all.</summary>
    public bool HasLanguages => Languages.Count > 1;

    /// <summary>Caption under the language choice.</summary>
    public string LanguageNote => HasLanguages
        ? Loc.T("The language Combo's Tweaks is shown in")
        : "English only for now. More languages may come later.";

    /// <summary>The language Combo's Tweaks is shown in (saved, used the next time it starts).</summary>
    public AppLanguage Language
    {
        // LanguageChoice.Saved resolves the stored code against the offered languages.
        get => LanguageChoice.Saved(_store.Load(), Languages);
        set
        {
            if (value is null || value == Language)
            {
                return;
            }

            _store.Save(_store.Load() with { Language = value.Code });
            OnPropertyChanged(nameof(Language));
            // An empty message, rather than null, means the chosen language is the one already
            // running, and it hides Restart Now.
            LanguageMessage = value == Loc.Language ? string.Empty : Loc.T($"Restart Combo's Tweaks to switch to {value.NativeName}.");
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeedsRestart))]
    public partial string? LanguageMessage { get; private set; }

    /// <summary>Whether the new language needs a restart, which shows the Restart Now button.</summary>
    public bool NeedsRestart => LanguageMessage?.Length > 0;

    /// <summary>
    /// Quits and starts Combo's Tweaks again (after a language change).
    /// </summary>
    [RelayCommand]
    private void RestartApp() => _shell.RestartApp();

    /// <summary>The updates area: what's out, whether to check automatically, and the rest.</summary>
    public UpdateViewModel? Updates { get; init; }

    /// <summary>Whether updates are wired in (false in builds without them, like the preview).</summary>
    public bool HasUpdates => Updates is not null;

    // Read through the store at use: the same as the other settings, so a settings file saved by an
    // older build (without these) still loads.
    /// <summary>Whether Combo's Tweaks checks for updates on its own each time it opens.</summary>
    public bool CheckForUpdates
    {
        get => _store.Load().CheckForUpdates;
        set
        {
            if (value == CheckForUpdates)
            {
                return;
            }

            // Like the other toggles, the store is loaded fresh and only this field is changed.
            _store.Save(_store.Load() with { CheckForUpdates = value });
            OnPropertyChanged(nameof(CheckForUpdates));
        }
    }

    /// <summary>
    /// Whether a kept tweak is quietly put back after Windows Update or a language pack resets it.
    /// </summary>
    public bool AutoReapply
    {
        get => _store.Load().AutoReapply;
        set
        {
            if (value == AutoReapply)
            {
                return;
            }

            _store.Save(_store.Load() with { AutoReapply = value });
            OnPropertyChanged(nameof(AutoReapply));
        }
    }

    /// <summary>
    /// Whether Combo's Tweaks is running as administrator, in one line.
    /// </summary>
    public string AdminStatus
    {
        get
        {
            // With no Extras, or no session read yet, the status is Unknown.
            var session = Extras?.System.Current.Session;
            if (session is null)
            {
                return Loc.T("Unknown");
            }

            // The mismatch is checked before elevation because such a session is elevated but
            // still blocks per-account settings.
            if (session.UserMismatch)
            {
                return Loc.T("Administrator, started with another account's password: settings that belong to your account are blocked.");
            }

            return session.IsElevated
                ? Loc.T("Running as administrator: every tweak can be applied.")
                : Loc.T("Not running as administrator: most tweaks can't be applied. Start Combo's Tweaks as an administrator.");
        }
    }

    /// <inheritdoc />
    public override Task OnShownAsync()
    {
        // These are read live from the cards and the system info, and nothing else notifies them,
        // so they're refreshed each time the page opens.
        OnPropertyChanged(nameof(StartWithWindows));
        OnPropertyChanged(nameof(CanStartWithWindows));
        OnPropertyChanged(nameof(AdminStatus));
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void ShowWelcomeAgain() => ShowWelcomeRequested?.Invoke(this, EventArgs.Empty);
}
