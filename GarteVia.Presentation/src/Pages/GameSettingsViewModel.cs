using System.Diagnostics.CodeAnalysis;
using GarteVia.Core.Engine;
using GarteVia.Core.Games;
using GarteVia.Core.Licensing;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Presentation.Cards;
using GarteVia.Presentation.Services;
using GarteVia.Presentation.Upgrade;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>Game Settings page. The settings that live in the game's own files rather than the registry.</summary>
public sealed partial class GameSettingsViewModel : PageViewModel
{
    /// <summary>The Fortnite settings tweak this page drives.</summary>
    private static readonly TweakId Id = GameTweaks.FortniteSettings.Id;

    private readonly TweakEngine _engine;
    private readonly TweakCardStore _cards;
    private readonly ISystemSnapshot _system;
    private IniDocument? _current;
    private readonly LaunchOptionsViewModel? _launch;

    public GameSettingsViewModel(TweakEngine engine, TweakCardStore cards, ISystemSnapshot system)
    {
        _engine = engine;
        _cards  = cards;
        _system = system;
        Lock    = new PlanLock(cards, PlanFeature.GameSettings,
                    Loc.T("Reading the game's settings is free, and Restore always works."));
        // Saving under an expired license is refused, so the button has to go gray with text.
        Lock.Changed += (_, _) =>
        {
            // The lock can flip after the page is built, for example when the license changes, and
            // CanSave reads it without being told.
            SaveCommand.NotifyCanExecuteChanged();
        };

        // "Keep current" leaves the game's own cap alone.
        List<GameChoice> caps =
        [
            new(Loc.T("Keep current"), null),
            .. Fortnite.FrameRateCaps.Select(c => new GameChoice(Fortnite.CapText(c), c)),
        ];
        FrameCaps = [.. caps];

        List<GameChoice> modes =
        [
            new(Loc.T("Keep current"), null),
            .. new[] { 0, 1, 2 }
                .Select(m => new GameChoice(Fortnite.WindowModeText(m), m)),
        ];
        WindowModes = [.. modes];

        List<GameChoice> qualities =
        [
            new(Loc.T("Keep current"), null),
            .. new[] { 0, 1, 2, 3 }
                .Select(q => new GameChoice(Fortnite.QualityText(q), q)),
        ];
        Qualities = [.. qualities];

        // "Keep current" first, so opening the page changes nothing.
        SelectedFrameCap     = FrameCaps[0];
        SelectedWindowMode   = WindowModes[0];
        SelectedViewDistance = Qualities[0];
        SelectedOtherQuality = Qualities[0];

        // The undo state lives on the card store, so any refresh there can change whether Restore
        // is offered.
        cards.Refreshed += (_, _) => OnPropertyChanged(nameof(CanRestore));

        // Each form shares this page's Lock and reads Settings lazily, because Settings is an init
        // property that is set only after this constructor runs.
        List<GameFileFormViewModel> forms = [.. GameFileGames.All.Select(game => new GameFileFormViewModel(
                game, engine, cards, system, Lock) { Settings = () => Settings })];
        Forms = [.. forms];

        List<GamePick> games = [new("Fortnite", null), .. Forms.Select(f => new GamePick(f.Name, f))];
        Games = [.. games];

        // This runs OnSelectedGameChanged, but Launch is still null and the page is not shown yet,
        // so nothing syncs or loads.
        SelectedGame = Games[0];
    }

    /// <summary>The settings store, so Restore can forget what was remembered once it succeeds.</summary>
    public SettingsStore? Settings { get; init; }

    /// <summary>The Launch Options page, which carries the same pick. Off the page there is nothing to keep in step.</summary>
    public LaunchOptionsViewModel? Launch
    {
        get => _launch;
        init
        {
            _launch = value;
            // The init setter runs after the constructor has already set SelectedGame, so the
            // first sync with the Launch page has to happen here.
            FollowInLaunch(SelectedGame);
        }
    }

    /// <summary>Keep the two pages' picker on the same game.</summary>
    private void FollowInLaunch(GamePick game)
    {
        // A game the Launch page does not list leaves its picker as it was.
        if (Launch is { } launch && launch.Games.Contains(game.Name))
        {
            launch.Selected = game.Name;
        }
    }

    /// <summary>One form per game besides Fortnite, whose settings are this page's own.</summary>
    public IReadOnlyList<GameFileFormViewModel> Forms { get; }

    /// <summary>The games to pick from.</summary>
    public IReadOnlyList<GamePick> Games { get; }

    /// <summary>The game shown. Once the page has been shown, picking another game loads its settings.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsFortnite)), NotifyPropertyChangedFor(nameof(SelectedForm))]
    public partial GamePick SelectedGame { get; set; }

    partial void OnSelectedGameChanged(GamePick value)
    {
        FollowInLaunch(value);
        // Before the first show, the OnShownAsync step loads the picked form. Loading here too
        // would start a second load alongside it.
        if (value.Form is { } form && _shown)
        {
            form.LoadAsync();
        }
    }

    public bool IsFortnite => SelectedGame.Form is null;

    /// <summary>The picked game's form; null while Fortnite is the pick.</summary>
    public GameFileFormViewModel? SelectedForm => SelectedGame.Form;

    public override string Key      => "games";

    public override IReadOnlyList<TweakId> TweaksInView =>
        [Id, .. GameFileTweaks.All.Select(t => t.Id)];
    public override string Title    => Loc.T("Game Settings");
    public override string Icon     => "gamepad-2";
    public override string Subtitle => Loc.T("Recommended settings, written into your games' own settings files.");

    public string Intro => Loc.T(
        "Changes your game's own settings file, backing up every value first. Close the game before saving. " +
        "Pick the game here:");
    public string FortniteNote => Loc.T("If Fortnite brings back your cloud-saved settings, save again.");

    /// <summary>The frame-rate picker's entries.</summary>
    public IReadOnlyList<GameChoice> FrameCaps { get; }
    public IReadOnlyList<GameChoice> WindowModes { get; }
    public IReadOnlyList<GameChoice> Qualities { get; }

    [ObservableProperty] public partial string FileStatus { get; private set; } =
        Loc.T("Open this page to read Fortnite's settings.");

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand)), NotifyCanExecuteChangedFor(nameof(RecommendedCommand))]
    public partial bool IsReady { get; private set; }

    // Every choice starts on "Keep current": nothing changes until someone picks.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Diff)), NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial GameChoice? SelectedFrameCap { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Diff)), NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial bool VSyncOff { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Diff)), NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial GameChoice? SelectedWindowMode { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Diff)), NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial bool PerformanceRendering { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Diff)), NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial GameChoice? SelectedViewDistance { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Diff)), NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial GameChoice? SelectedOtherQuality { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Diff)), NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial bool PerformanceMeshes { get; set; }

    [ObservableProperty] public partial string RecommendedNote { get; private set; } = "";

    /// <summary>
    /// With no card for this tweak, Restore is reported as unavailable.
    /// </summary>
    public bool CanRestore => _cards.Cards.FirstOrDefault(c => c.Id == Id)?.HasUndo ?? false;

    /// <summary>
    /// The file may store the cap as a float. For example, "120.000000" rounds to 120 before it
    /// becomes text, and anything that cannot be parsed is shown as it stands.
    /// </summary>
    private static string CapFromFile(string text) =>
        double.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double v)
            ? Fortnite.CapText((int)Math.Round(v)) : text;

    /// <summary>
    /// This uses the current culture's integer parse. A value that is not an integer is shown raw.
    /// </summary>
    private static string ModeFromFile(string text) =>
        int.TryParse(text, out int v) ? Fortnite.WindowModeText(v) : text;

    /// <summary>What is picked, exactly as it would be written.</summary>
    public FortniteChoices Choices => new(
        SelectedFrameCap?.Value,
        VSyncOff ? false : null,
        SelectedWindowMode?.Value,
        PerformanceRendering ? true : null,
        SelectedViewDistance?.Value,
        SelectedOtherQuality?.Value,
        PerformanceMeshes ? true : null);

    /// <summary>Today's setting next to what the pick would make it.</summary>
    public IReadOnlyList<GameDiffRow> Diff
    {
        get
        {
            var rows = new List<GameDiffRow>();
            if (_current is null)
            {
                return rows; // Nothing is read yet, so there is nothing honest to compare.
            }

            string Now(string section, string key) => _current.Get(section, key) ?? Loc.T("(not set)");
            FortniteChoices c = Choices;
            const string gs = "/Script/FortniteGame.FortGameUserSettings";

            if (c.FrameRateLimit is { } cap)
            {
                rows.Add(new GameDiffRow(Loc.T("Frame rate limit"),
                    CapFromFile(Now(gs, "FrameRateLimit")), Fortnite.CapText(cap)));
            }
            if (c.VSync is false)
            {
                rows.Add(new GameDiffRow(Loc.T("V-Sync"), Now(gs, "bUseVSync"), "False"));
            }
            if (c.WindowMode is { } mode)
            {
                rows.Add(new GameDiffRow(Loc.T("Window mode"),
                    ModeFromFile(Now(gs, "FullscreenMode")), Fortnite.WindowModeText(mode)));
            }
            if (c.PerformanceRendering is true)
            {
                rows.Add(new GameDiffRow(Loc.T("Rendering mode"),
                    _current.Get("D3DRHIPreference", "PreferredRHI") ?? Loc.T("default"),
                    Loc.T("Performance (dx12 / es31)")));
            }
            if (c.ViewDistance is { } dist)
            {
                rows.Add(new GameDiffRow(Loc.T("View distance"), Now("ScalabilityGroups", "sg.ViewDistanceQuality"), Fortnite.QualityText(dist)));
            }
            if (c.OtherQuality is { } other)
            {
                // Only the shadow entry is read to show the current value, but the single pick
                // covers every other quality group too.
                rows.Add(new GameDiffRow(Loc.T("Shadows, textures, effects…"), Now("ScalabilityGroups", "sg.ShadowQuality"), Fortnite.QualityText(other)));
            }
            if (c.PerformanceMeshes is true)
            {
                rows.Add(new GameDiffRow(Loc.T("Performance-mode meshes"), Now("PerformanceMode", "MeshQuality"), Loc.T("0 (low)")));
            }
            return rows;
        }
    }

        [ObservableProperty] public partial bool IsLoading { get; private set; }

        /// <summary>True once the page has been shown, so changing the game picker later reloads rather than racing the first shown load.</summary>
        private bool _shown;

        public override async Task OnShownAsync()
        {
            _shown = true;
            await LoadAsync();
            // A game's card is a gate, not a stack, so only the one behind the picker is open. Fortnite's
            // is loaded above, the page's own.
            if (SelectedForm is { } open)
            {
                await open.LoadAsync();
            }
        }

    /// <summary>The plan gate that explains why Save is gray.</summary>
    public PlanLock Lock { get; }

    /// <summary>Save is live once the file is read, something is picked and the plan allows it.</summary>
    private bool CanSave() => IsReady && !Choices.IsEmpty && !Lock.IsLocked;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        string option = Choices.ToOption();
        EngineRunResult result = await _cards.RunPlanAsync(Loc.T("Saving Fortnite settings"),
            ct => _engine.PlanApplyAsync(
                new ApplyRequest([Id], null, new Dictionary<TweakId, string> { [Id] = option }), ct));
        // Remember is called with the run result. It comes after the run, so it sees whether the
        // apply actually went through.
        GameSettingsMemory.Remember(Settings, Id, option, result);
        // This reloads from disk, so the status and Diff reflect what was actually written, not
        // what was picked.
        await LoadAsync();
        OnPropertyChanged(nameof(CanRestore));
    }

    [RelayCommand]
    private async Task RestoreAsync()
    {
        // Settings is read before the await, so the store that is forgotten is the one present
        // when Restore started.
        SettingsStore? settings = Settings;
        EngineRunResult result = await _cards.RunPlanAsync(Loc.T("Restoring Fortnite settings"),
            ct => _engine.PlanRevertAsync(RevertRequest.For(Id), ct));
        GameSettingsMemory.Forget(settings, Id, result);
        await LoadAsync();
        OnPropertyChanged(nameof(CanRestore));
    }

    /// <summary>Fills the pickers with the recommended values. Nothing is written until Save is pressed.</summary>
    [RelayCommand(CanExecute = nameof(IsReady))]
    private void Recommended()
    {
        // First throws when no entry holds the value. Recommended values have to be among
        // FrameCaps and Qualities, or among the null "Keep current" entries.
        GameChoice pick(IEnumerable<GameChoice> choices, int? value) => choices.First(c => c.Value == value);
        FortniteChoices r = Fortnite.Recommended(_system.Current);
        SelectedFrameCap     = pick(FrameCaps, r.FrameRateLimit);
        VSyncOff             = true;
        // Index 0 is "Keep current", so window mode is never changed by the recommendation.
        SelectedWindowMode   = WindowModes[0];
        PerformanceRendering = true;
        SelectedViewDistance = pick(Qualities, r.ViewDistance);
        SelectedOtherQuality = pick(Qualities, r.OtherQuality);
        PerformanceMeshes    = true;
        // The recommended frame cap is assumed never to be null. A null cap would throw at this
        // point, after the pickers have already been filled.
        string capName = Fortnite.CapText(r.FrameRateLimit!.Value);
        RecommendedNote = Loc.T(
            $"Filled in for this PC: {capName} cap, Performance mode, V-Sync off, view distance Medium, other " +
            $"quality Low. Resolution and window mode stay as they are. Check below, then Save.");
    }

    private async Task LoadAsync()
    {
        // A second load while one is still running returns at once instead of queueing, so the
        // later call sees whatever the first one settles to.
        if (IsLoading)
        {
            return;
        }

        IsLoading    = true;
        FileStatus   = Loc.T("Loading…");
        try
        {
            // The gate, the bytes and the running check are three subprocesses. Off the UI thread they cannot
            // lock the page.
            IGameFileReader reader  = _engine.Machine.GameFiles;
            bool            mismatch = _system.Current.Session.UserMismatch;

            // One budget for the whole settle: the gate, the read and the running check are three subprocesses.
            (bool Ok, byte[]? Bytes, bool Running) = await Background.RunAsync(
                "Reading Fortnite's settings", () =>
            {
                // The reads happen only when the session user matches. A mismatched session, or no
                // settings file for the interactive user, comes back as not Ok and shows the
                // per-user message.
                if (!mismatch && Fortnite.SettingsFile(reader.InteractiveUser) is { } f0)
                {
                    byte[]? b0 = reader.ReadAllBytes(f0);
                    // The running check happens only once the bytes were found, because a missing
                    // file already ends the load with its own message.
                    return (true, (byte[]?)b0, b0 is not null && reader.AnyProcessRunning(Fortnite.ProcessNames));
                }
                return (false, null, false);
            }, Background.ReadTimeout);

            if (!Ok)
            {
                Set(null, Loc.T("Game settings are per user: run Combo's Tweaks from your own Windows account."));
                return;
            }
            if (Bytes is null)
            {
                Set(null, Loc.T("Fortnite's settings file wasn't found. Launch Fortnite once, close it, then come back."));
                return;
            }

            IniDocument doc = IniDocument.Parse(Bytes);
            if (Running)
            {
                Set(doc, Loc.T("Fortnite is running. Close it to save or restore settings."));
                // Save's gate reads IsReady, so it is cleared after Set, which would otherwise
                // have turned it on because a document was parsed. Diff still shows the current
                // values while the game is running.
                IsReady = false; // Writing under a live file gets overwritten by it.
                return;
            }
            const string gs = "/Script/FortniteGame.FortGameUserSettings";
            Set(doc, Loc.T($"Found Fortnite's settings. Now: {CapFromFile(doc.Get(gs, "FrameRateLimit") ?? "?")} cap, " +
                        $"V-Sync {doc.Get(gs, "bUseVSync") ?? "?"}, " +
                        $"{ModeFromFile(doc.Get(gs, "FullscreenMode") ?? "?")}."));
        }
        catch (TimeoutException)
        {
            // After a timeout no document is held, so Save stays off until a later load succeeds.
            Set(null, Background.TimeoutText(Loc.T("Reading Fortnite's settings"), Background.ReadTimeout));
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void Set(IniDocument? doc, string status)
    {
        _current     = doc;
        FileStatus   = status;
        // Ready follows whether a document is held. Every failure path passes null, which turns
        // Save and Recommended off and empties Diff.
        IsReady      = doc is not null;
        // Diff is computed rather than stored, so a new document has to raise its change by hand.
        OnPropertyChanged(nameof(Diff));
    }
}
