using System.ComponentModel;
using System.Runtime.CompilerServices;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Engine;
using GarteVia.Core.Games;
using GarteVia.Core.GameBoost;
using GarteVia.Core.Localization;
using GarteVia.Core.Measure;
using GarteVia.Core.Monitoring;
using GarteVia.Core.Timing;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Cards;
using System.Threading;

namespace GarteVia.Presentation.Pages;

using GarteVia.Core.Licensing;
using GarteVia.Presentation.Services;
using GarteVia.Presentation.Upgrade;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Diagnostics.CodeAnalysis;

/// <summary>
/// The Game Boost page, and the code behind it.
///
/// The user's choices are checked boxes: which programs to close, the power plan,
/// notifications, Windows Update and the timer. Ending Game Boost puts back what it changed,
/// and it can start and end on its own when a chosen game opens and closes.
/// </summary>
public sealed partial class GameBoostViewModel : PageViewModel
{
    private readonly TweakEngine _engine;
    private readonly TweakCardStore _cards;
    private readonly IRunningApps? _apps;
    private readonly GameBoostStore _store;
    private readonly TimerHold? _timer;
    private readonly string _windowsFolder;
    private readonly TimeProvider _time;
    private readonly TimeSpan? _closeWait;
    private readonly IFilePicker? _picker;
    private readonly TimeSpan? _watchInterval;
    private readonly PrePlayViewModel? _prePlay;

    public GameBoostViewModel(TweakEngine engine, TweakCardStore cards, IRunningApps? apps, GameBoostStore store, TimerHold? timer, string windowsFolder, TimeProvider time, TimeSpan? closeWait = null, IFilePicker? picker = null, TimeSpan? watchInterval = null)
    {
        _engine = engine;
        _cards = cards;
        _apps = apps;
        _store = store;
        _timer = timer;
        _windowsFolder = windowsFolder;
        _time = time;
        _closeWait = closeWait;
        _picker = picker;
        _watchInterval = watchInterval;
        Apps = Array.Empty<BoostAppRow>();
        Cores = Environment.ProcessorCount;
        HeatInterval = TimeSpan.FromSeconds(30);
        AfterPlayLines = Array.Empty<MeasureLine>();
        AfterPlayWhen = string.Empty;
        Status = string.Empty;
        ActiveItems = Array.Empty<string>();
        Games = Array.Empty<BoostGameChoice>();
    }

    private const string CustomPrefix = "custom:";
    private GameBoostState? _state;
    private PlanLock? _lock;
    private Session? _session;

    /// <summary>
    /// The plan lock that Start and the automatic start both check before anything changes.
    /// See <see cref="PlanLock"/>.
    /// </summary>
    public PlanLock Lock => _lock ??= CreateLock();

    public PrePlayViewModel? PrePlay
    {
        get => _prePlay;
        init
        {
            _prePlay = value;
            // The pre-play page opens pages through this page's own navigation.
            if (value is not null) value.Navigate = RequestNavigate;
        }
    }

    private PlanLock CreateLock()
    {
        var created = new PlanLock(_cards, PlanFeature.GameBoost);
        created.Changed += (_, _) =>
        {
            // The lock is read by CanStart and CanUseAutoStart, so both are refreshed whenever it
            // changes.
            StartCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(CanUseAutoStart));
        };
        return created;
    }

    /// <summary>
    /// The automatic start can be changed while the plan allows it; a switch that is already on
    /// stays usable, so it can always be turned off.
    /// </summary>
    public bool CanUseAutoStart => AutoStart || !Lock.IsLocked;

    public override string Key => "boost";

    /// <summary>
    /// Everything the editor covers here: the options a boost employs, as they are ticked now.
    /// </summary>
    public override IReadOnlyList<TweakId> TweaksInView =>
        [.. Options().Select(t => t.Id)];

    public override string Title => "Game Boost".T();
    public override string Icon => "zap";
    public override string Subtitle => "Close background apps while you play. They come back when you're done.".T();
    public string Intro => "It also switches to the fastest power plan and pauses notifications. Expect smoother play on busy PCs, not a big FPS jump.".T();
    public string SafetyNote => "Programs close as if you clicked their X, so they can ask you to save first. Windows and anti-cheat programs are never listed; keep your game's launcher if the game needs it.".T();
    public string OptionsNote => "Each is backed up first like any tweak, and End Game Boost undoes it exactly. Options already on are left alone.".T();

    /// <summary>Every program open right now, each ticked if it's already on our list.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<BoostAppRow> Apps { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(AutoNote))]
    private bool usePowerPlan;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(AutoNote))]
    private bool pauseNotifications;

    [ObservableProperty]
    private bool holdTimer;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(AutoNote))]
    private bool pauseUpdates;

    [ObservableProperty]
    private bool reopenApps = true;

    public bool CanHoldTimer => _timer is not null;
    public bool CanCloseApps => _apps is not null;

    public string PowerPlanTitle => "Power plan".T();
    public string PowerPlanHint => "Ultimate Performance".T();
    public string PowerPlanText => Loc.T($"{GameBoostRules.PowerPlan.Name.T()}: {GameBoostRules.PowerPlan.ShortDescription.T()}");
    public string NotificationsTitle => "Pause notifications".T();
    public string NotificationsHint => "No pop-ups or sounds".T();
    public string NotificationsText => "Pause notifications: no pop-ups or sounds from apps while you play.".T();
    public string TimerTitle => "Timer 0.5 ms".T();
    public string TimerHint => "While this app is open".T();
    public string TimerText => "Hold a 0.5 ms timer while Game Boost is on (only while Combo's Tweaks is open).".T();
    public string UpdatesTitle => "Pause Windows Update".T();
    public string UpdatesHint => "No downloads or restarts".T();
    public string UpdatesText => "Pause Windows Update while you play: no update downloads or restarts until you end Game Boost. It's Windows' own pause, and if Game Boost isn't ended it still ends by itself after a week.".T();

    // Game Boost's own completion report: what changed while you played. These read what was
    // already there; nothing here changes anything.
    public IThermalProbe? Thermals { get; init; }
    public IProcessUsage? Processes { get; init; }
    public int Cores { get; init; }
    public TimeSpan HeatInterval { get; init; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasAfterPlay))]
    public partial IReadOnlyList<MeasureLine> AfterPlayLines { get; private set; }

    public bool HasAfterPlay => AfterPlayLines.Count > 0;

    [ObservableProperty]
    public partial string AfterPlayWhen { get; private set; }

    [ObservableProperty]
    public partial string AfterPlayAdvice { get; private set; }

    /// <summary>
    /// Starts the session: the "before" process reading, taken off the UI thread, and the
    /// heat watch. Without either probe there is nothing to report, so nothing starts.
    /// </summary>
    private void BeginSession(BoostGameChoice? game)
    {
        // With neither a heat probe nor a process probe, no session is made. FinishSessionAsync
        // then finds _session null and shows no report.
        if (Thermals is null && Processes is null) return;
        // A session still running from an earlier start is stopped before it's replaced, so its
        // heat loop exits rather than sampling forever.
        _session?.Stop.Cancel();
        var current = new Session(game?.Name, game?.Programs ?? [], _time.GetUtcNow());
        _session = current;
        // Both tasks start now and are awaited only when the session finishes. The start itself
        // doesn't wait on the readings.
        current.Before = ReadProcessesAsync();
        current.Watching = WatchHeatAsync(current);
    }

    /// <summary>
    /// The kernel-reported process times at this moment, read off the UI thread; null when
    /// the probe isn't here or can't be read.
    /// </summary>
    private async Task<IReadOnlyList<ProcessReading>?> ReadProcessesAsync()
    {
        if (Processes is not { } probe) return null;
        try
        {
            // Run on the thread pool. ConfigureAwait(false) means the rest of this method doesn't
            // come back to the UI thread.
            return await Task.Run(probe.Read).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
        or System.ComponentModel.Win32Exception)
        {
            return null;                // WMI or PDH absent, or otherwise refusing: nothing to report, not a failure
        }
    }

    /// <summary>
    /// Samples the temperature every <see cref="HeatInterval"/> while the session lasts,
    /// appending to it as it goes.
    /// </summary>
    private async Task WatchHeatAsync(Session session)
    {
        while (!session.Stop.IsCancellationRequested)
        {
            try
            {
                // Waits first, so the first sample comes one HeatInterval after the start. With
                // the 30 s default, a 2-minute session gets about four samples.
                await Task.Delay(HeatInterval, _time, session.Stop.Token);
                var sample = await Task.Run(() => Thermals?.Sample()).ConfigureAwait(false);
                if (sample is not null)
                {
                    // The lock is needed because this runs off the UI thread, and
                    // FinishSessionAsync copies the list under the same lock.
                    lock (session.Heat)
                    {
                        session.Heat.Add(sample);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Any failure in reading the heat ends sampling for the session quietly. The
                // report then uses the samples taken so far.
                break;
            }
        }
    }

    /// <summary>
    /// Stops the watch, waits for it, and computes and shows the completion report from the
    /// process readings and heat samples. Called from <see cref="EndCoreAsync"/> once the boost
    /// itself is undone.
    /// </summary>
    private async Task FinishSessionAsync()
    {
        var finished = _session;
        if (finished is null) return;
        // _session is cleared before the first await, so a new session begun meanwhile is never
        // stopped or reported by this call.
        _session = null;
        await finished.Stop.CancelAsync();
        // Waits for the heat loop to exit before disposing the source it uses, so the loop never
        // touches a disposed token.
        await finished.Watching;
        finished.Stop.Dispose();

        var readings = await finished.Before;
        // The "after" reading is only taken when there's a "before" to compare with. Without the
        // pair, usage can't be reported.
        IReadOnlyList<ProcessReading>? after = readings != null ? await ReadProcessesAsync() : null;
        var finishedUtc = _time.GetUtcNow();
        List<ThermalSample> samples;
        lock (finished.Heat)
        {
            samples = [.. finished.Heat];
        }
        // Programs are compared by file name without extension and ignoring case. For example,
        // "C:\Games\Foo.EXE" becomes "Foo", which matches the bare process names in the readings.
        var known = finished.Programs.Concat(GamePrograms.Known).Select(p => Path.GetFileNameWithoutExtension(p)!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A boost not tied to a game names the known game that used the most CPU in the "after"
        // reading, if any.
        var played = finished.Game ?? GamePlayed(after);
        var summary = AfterPlay.Summarize(played, finished.Started, finishedUtc, samples, readings, after, Cores, known);
        AfterPlayLines = [.. AfterPlay.Lines(summary).Select(l => new MeasureLine(l.Item1, l.Item2, null, false, l.Item3))];
        AfterPlayAdvice = AfterPlay.Advice(summary);
        var started = Clock(finished.Started);
        var ended = Clock(finishedUtc);
        AfterPlayWhen = played is { } g
            ? Loc.T($"{g}, {started} to {ended}")
            : Loc.T($"Game Boost, {started} to {ended}");
    }

    /// <summary>
    /// Reading names come without ".exe", so it's added before the name is matched against the
    /// known programs.
    /// </summary>
    private static string? GamePlayed(IReadOnlyList<ProcessReading>? readings)
        => readings is null ? null : readings.Select(r => (GamePrograms.Canonical(r.Name + ".exe"), r.Cpu))
            .Where(r => GamePrograms.Known.Contains(r.Item1))
            .OrderByDescending(r => r.Item2)
            .Select(r => KnownGames.NameFor(r.Item1)).FirstOrDefault();

    /// <summary>The local time these numbers are about, in the clock the whole app uses.</summary>
    private string Clock(DateTimeOffset when)
        => TimeZoneInfo.ConvertTime(when, _time.LocalTimeZone).ToString("t", Loc.DateCulture);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOff), nameof(StateText))]
    [NotifyCanExecuteChangedFor(nameof(StartCommand), nameof(EndCommand))]
    public partial bool IsOn { get; private set; }

    public bool IsOff => !IsOn;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartCommand), nameof(EndCommand), nameof(RefreshAppsCommand))]
    public partial bool IsBusy { get; private set; }

    [ObservableProperty]
    public partial string Status { get; private set; }

    [ObservableProperty]
    public partial IReadOnlyList<string> ActiveItems { get; private set; }

    /// <summary>
    /// Uses ToLocalTime(), not the TimeProvider's time zone the report clock uses.
    /// </summary>
    public string StateText => IsOn
        ? (_state is { } s ? Loc.T($"Game Boost is on (since {s.StartedUtc.ToLocalTime():t}).") : "Game Boost is on.".T())
        : "Game Boost is off.".T();

    /// <summary>How often the watch looks for the chosen game: five seconds unless given.</summary>
    public TimeSpan WatchInterval => _watchInterval ?? TimeSpan.FromSeconds(5);

    public string AutoTitle => "Start automatically".T();
    public string AutoHint => "Start Game Boost when this game opens, and end it when the game closes.".T();

    /// <summary>Start Game Boost itself when the chosen game opens, and end it once the game closes.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AutoNote), nameof(CanUseAutoStart))]
    private bool autoStart;

    /// <summary>The games on this PC that Game Boost knows, plus the one the user has chosen.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasGames), nameof(AutoNote))]
    public partial IReadOnlyList<BoostGameChoice> Games { get; private set; }

    public bool HasGames => Games.Count > 0;

    /// <summary>The game Game Boost watches for when it opens.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AutoNote))]
    private BoostGameChoice? selectedGame;

    public bool CanChooseGame => _picker is not null;

    /// <summary>
    /// The note under the automatic start: how often it checks, whether any game was found,
    /// and which options ask first on this PC.
    /// </summary>
    public string AutoNote
    {
        get
        {
            var notes = new List<string>
            {
                Loc.T((long)WatchInterval.TotalSeconds,
                    $"Checked every {WatchInterval.TotalSeconds:0} second while Combo's Tweaks is open; nothing runs after you close it (no service).",
                    $"Checked every {WatchInterval.TotalSeconds:0} seconds while Combo's Tweaks is open; nothing runs after you close it (no service)."),
            };
            if (_gamesLoaded && !HasGames)
            {
                notes.Add("No supported game was found on this PC: choose your game's program.".T());
            }
            // An option is listed here if its card rates it above Safe. The automatic start leaves
            // those options out.
            var asks = AskingOptions().Select(t => t.Name.T()).ToList();
            if (asks.Count > 0)
            {
                notes.Add(AsksFirst(asks));
            }
            return string.Join(" ", notes);
        }
    }

    /// <summary>One sentence naming what asks first, singular or plain list, so the
    /// sentence never has to be written twice over.</summary>
    private static string AsksFirst(IReadOnlyList<string> names) => names.Count == 1
        ? Loc.T($"{names[0]} asks first on this PC, so it's only used when you start Game Boost yourself.")
        : Loc.T($"{string.Join(", ", names.Take(names.Count - 1))} and {names[^1]} asks first on this PC, so it's only used when you start Game Boost yourself.");

    /// <summary>The options this machine won't do for Game Boost on its own.</summary>
    private IEnumerable<ITweak> AskingOptions() => Options().Where(t => _cards.Cards.FirstOrDefault(c => c.Id == t.Id) is { } card && card.EffectiveRisk != Risk.Safe);

    private List<ITweak> Options() =>
    [
        .. UsePowerPlan ? [GameBoostRules.PowerPlan] : Array.Empty<ITweak>(),
        .. PauseNotifications ? [GameBoostRules.Notifications] : Array.Empty<ITweak>(),
        .. PauseUpdates ? [GameBoostRules.WindowsUpdate] : Array.Empty<ITweak>(),
    ];

    public override async Task OnShownAsync()
    {
        EnsureLoaded();
        await LoadGamesAsync();
        if (!IsOn && !IsBusy) await RefreshAppsAsync();
    }

    /// <summary>
    /// Called at startup, before the page is ever shown: loads the saved choices and, when the
    /// automatic start is on, the games list and the watch.
    /// </summary>
    public async Task StartWatchingAsync()
    {
        EnsureLoaded();
        if (AutoStart)
        {
            await LoadGamesAsync();
            Watch();
        }
    }

    private void EnsureLoaded()
    {
        if (_loaded) return;

        var saved = _store.LoadSettings();
        // _restoring stays up while the saved values are assigned. That stops each change handler
        // from saving half-loaded settings and stops AutoStart from starting the watch here.
        // StartWatchingAsync does that after the load.
        _restoring = true;
        UsePowerPlan = saved.PowerPlan;
        PauseNotifications = saved.Notifications;
        // A saved timer choice is dropped on a machine with no TimerHold, so the box is never
        // ticked with nothing to back it.
        HoldTimer = saved.Timer && CanHoldTimer;
        PauseUpdates = saved.PauseUpdates;
        ReopenApps = saved.ReopenApps;
        _programs = new HashSet<string>(saved.ClosePrograms, StringComparer.OrdinalIgnoreCase);
        _savedGame = saved.AutoGame;
        AutoStart = saved.AutoStart;
        _restoring = false;
        _loaded = true;

        // A state left over from an earlier run means the boost is still on, and it can only be
        // ended. Start stays disabled until it ends.
        _state = _store.Load();
        if (_state is not null)
        {
            IsOn = true;
            ActiveItems = Describe(_state);
            Status = "Game Boost was still on from last time. Press End Game Boost to put everything back.".T();
        }
    }

    private bool _loaded;
    private bool _restoring;
    private bool _gamesLoaded;
    private string? _savedGame;
    private HashSet<string> _programs = new(StringComparer.OrdinalIgnoreCase);
    private CancellationTokenSource? _watch;

    /// <summary>
    /// Set once the game has been seen running (or the boost was ended by hand), and cleared
    /// once the game is seen closed, so one run of the game starts Game Boost at most once.
    /// </summary>
    private bool _waitForGameToClose;

    private async Task LoadGamesAsync()
    {
        if (_gamesLoaded) return;

        IReadOnlyList<PriorityGame> detected;
        try
        {
            detected = await Background.RunAsync("Finding your games", () => PriorityGames.Find(_engine.Machine), Background.ReadTimeout);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            detected = Array.Empty<PriorityGame>();             // Slow or refused: still a page, just with no games to list
        }

        var list = detected.Select(g => new BoostGameChoice(g.Id, g.Name, g.Publisher, g.Programs, g.Icon?.Value)).ToList();

        // A game the user picked by hand is saved as "custom:" plus its path. It's rebuilt here
        // because detection can't find it.
        if (_savedGame is { } saved && saved.StartsWith(CustomPrefix, StringComparison.Ordinal))
        {
            list.Add(Custom(saved[CustomPrefix.Length..]));
        }

        _gamesLoaded = true;
        // The selection is set under _restoring. Otherwise OnSelectedGameChanged would save a
        // fallback choice, such as "fortnite" or the first game, over the saved one before the
        // user picks.
        _restoring = true;
        Games = list;
        SelectedGame = list.FirstOrDefault(g => g.Id == _savedGame)
            ?? list.FirstOrDefault(g => g.Id == "fortnite")
            ?? list.FirstOrDefault();
        _restoring = false;
    }

    private static BoostGameChoice Custom(string path) =>
        new(CustomPrefix + path, KnownGames.NameFor(path), "Chosen by you".T(), new[] { path }, path);

    /// <summary>
    /// Lets the user pick a game's .exe; it takes the place of any game picked this way before.
    /// </summary>
    [RelayCommand]
    private async Task ChooseGameAsync()
    {
        if (_picker is null) return;
        var picked = await _picker.PickProgramAsync();
        if (picked is not { } chosen) return;
        if (!chosen.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !WinPath.TryParse(chosen, out _))
        {
            Status = "That program can't be used: pick a game's .exe file on this PC.".T();
            return;
        }

        var game = Custom(chosen);
        // At most one game picked by hand is kept: the new one replaces any earlier "custom:"
        // entry.
        Games = [.. Games.Where(g => !g.Id.StartsWith(CustomPrefix, StringComparison.Ordinal)), game];
        SelectedGame = game;
    }

    private void SaveSettings()
    {
        // Nothing is saved before the settings are loaded, so the defaults never overwrite the
        // file.
        if (_restoring || !_loaded) return;
        var selected = SelectedGame;
        // A null selection keeps the last saved game rather than clearing it.
        if (selected is not null) _savedGame = selected.Id;
        try
        {
            _store.SaveSettings(new GameBoostSettings
            {
                PowerPlan = UsePowerPlan,
                Notifications = PauseNotifications,
                Timer = HoldTimer,
                PauseUpdates = PauseUpdates,
                ReopenApps = ReopenApps,
                ClosePrograms = [.. _programs.Order(StringComparer.OrdinalIgnoreCase)],
                AutoStart = AutoStart,
                AutoGame = _savedGame,
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The settings file failing is no reason to speak: it only holds the page's choices.
        }
    }

    partial void OnUsePowerPlanChanged(bool value) => SaveSettings();

    partial void OnPauseNotificationsChanged(bool value) => SaveSettings();

    partial void OnHoldTimerChanged(bool value) => SaveSettings();

    partial void OnPauseUpdatesChanged(bool value) => SaveSettings();

    partial void OnReopenAppsChanged(bool value) => SaveSettings();

    partial void OnAutoStartChanged(bool value)
    {
        SaveSettings();
        // Loading a saved AutoStart doesn't start the watch here. StartWatchingAsync does that
        // once the games are loaded.
        if (_restoring) return;
        if (value)
        {
            // Turning the switch on clears the once-per-run flag, so a game that is already
            // running starts the boost at the next check.
            _waitForGameToClose = false;
            Watch();
            return;
        }
        StopWatching();
    }

    partial void OnSelectedGameChanged(BoostGameChoice? value)
    {
        // A different game has its own run, so the wait for the earlier one to close no longer
        // applies.
        _waitForGameToClose = false;
        SaveSettings();
    }

    private bool Idle() => !IsBusy;

    [RelayCommand(CanExecute = nameof(Idle))]
    private async Task RefreshAppsAsync()
    {
        if (_apps is null) return;
        try
        {
            // A full process scan: milliseconds on most machines, but Background gives it a
            // name and a time limit when it isn't.
            var rows = (await Background.RunAsync("Listing open programs",
                () => GameBoostRules.Pickable(_apps.List(), _windowsFolder), Background.ReadTimeout)).Select(a =>
            {
                // Rows are matched to saved choices by full path. A program with no path can't be
                // remembered and always starts unticked.
                return new BoostAppRow(a) { IsSelected = a.Path is not null && _programs.Contains(a.Path) };
            }).ToList();
            // Handlers are added only to new rows. Old rows are dropped along with the old list.
            foreach (var row in rows) row.PropertyChanged += OnRowChanged;
            Apps = rows;
        }
        catch (TimeoutException)
        {
            Status = Background.TimeoutText("Listing open programs".T(), Background.ReadTimeout);
        }
    }

    private void OnRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only ticking or unticking a row that has a path changes the saved list of programs to
        // close.
        if (e.PropertyName != nameof(BoostAppRow.IsSelected) || sender is not BoostAppRow { App: { Path: { } path } } row) return;
        if (row.IsSelected) _programs.Add(path); else _programs.Remove(path);
        SaveSettings();
    }

    private bool CanStart() => !IsBusy && !IsOn && !Lock.IsLocked;

    [RelayCommand(CanExecute = nameof(CanStart))]
    private Task StartAsync() => StartCoreAsync();

    /// <summary>
    /// The whole of starting Game Boost, for <paramref name="game"/> when a watched game opens.
    /// Returns false only when the watch should try again: another change was running and
    /// nothing was turned on.
    /// </summary>
    private async Task<bool> StartCoreAsync(BoostGameChoice? game = null)
    {
        // A game that just opened may not be in the list yet: read it again, so the game's own
        // programs are never closed.
        if (game is not null)
        {
            await RefreshAppsAsync();
        }
        // Ticked programs that belong to the game being watched are left out, so an automatic
        // start never closes the game it's boosting.
        var close = Apps.Where(a => a.IsSelected && (game is null || !GameBoostRules.IsProgram(a.App, game.Programs))).Select(a => a.App).ToList();
        var options = Options();
        // The timer alone counts as something to do, so a boost with only the timer ticked still
        // starts.
        if (close.Count == 0 && options.Count == 0 && !HoldTimer)
        {
            Status = game is null
                ? "Tick at least one program or option first.".T()
                : Loc.T($"{game.Name} opened, but nothing is ticked on this page, so Game Boost didn't start.");
            return true;
        }

        IsBusy = true;
        var done = new List<string>();
        try
        {
            // Read the options' state first: only those supported here and not on yet are
            // turned on; the rest are left as they are, and said so.
            await _cards.EnsureCheckedAsync(options.Select(t => t.Id), true);
            var wanted = options.Where(t => _cards.Cards.FirstOrDefault(c => c.Id == t.Id) is { IsSupported: true, IsOn: false }).ToList();
            foreach (var tweak in options.Except(wanted))
            {
                done.Add(Loc.T($"{tweak.Name.T()}: already on or not available here, left as it is."));
            }

            var changes = new List<TweakOutcome>();
            // A start from the button runs all wanted options as one plan, where the user can
            // cancel. A start from the game runs each option on its own, so one refused option
            // doesn't block the others.
            if (game is null && wanted.Count > 0)
            {
                var plan = await _cards.RunPlanAsync(
                    "Starting Game Boost".T(),
                    ct => _engine.PlanApplyAsync(new ApplyRequest(wanted.Select(t => t.Id).ToList(), Options: GameBoostRules.OptionsFor(wanted)), ct));
                // A null plan here, meaning another change was running, is treated the same as a
                // cancel: nothing is saved or turned on.
                if (plan is null || plan.Status == EngineRunStatus.Cancelled)
                {
                    Status = "Cancelled. Nothing was changed.".T();
                    return true;
                }
                changes.AddRange(plan.Outcomes.Where(o => o.Kind == OutcomeKind.Applied));
            }
            else if (game is not null)
            {
                // When the game opens, a card with a question of its own can't be asked
                // after the fact; say so in the report instead of silently changing
                // something the user was never offered a say in.
                var unavailable = AskingOptions().ToList();
                foreach (var tweak in wanted)
                {
                    // An option whose card rates it above Safe isn't applied for a start the game
                    // set off, because no one is there to answer its question.
                    if (unavailable.Contains(tweak))
                    {
                        done.Add(AsksFirst(new[] { tweak.Name.T() }));
                        continue;
                    }

                    var plan = await _cards.RunPlanAsync(
                        Loc.T($"Starting Game Boost for {game.Name}"),
                        ct => _engine.PlanApplyAsync(new ApplyRequest(new[] { tweak.Id }, Options: GameBoostRules.OptionsFor(new[] { tweak })), ct));
                    if (plan is null)
                    {
                        // Nothing was turned on yet, so backing out is harmless and the watch can
                        // retry. Once one option has succeeded, the start goes on, so what was
                        // changed is saved in the state and undone at the end.
                        if (changes.Count == 0) return false;                       // another change is still running: let the watch try again
                        done.Add(Loc.T($"{tweak.Name.T()} wasn't turned on: another change was running."));
                        continue;
                    }
                    changes.AddRange(plan.Outcomes.Where(o => o.Kind == OutcomeKind.Applied));
                }
            }

            var closed = new List<RunningApp>();
            if (_apps is not null && close.Count > 0)
            {
                closed = await Background.RunAsync("Closing programs", ct => CloseAsync(_apps, close, ct));
                var stuck = close.Except(closed).Select(a => a.DisplayName).ToList();
                if (stuck.Count > 0) done.Add(Loc.T($"Still open (it may be asking you to save): {string.Join(", ", stuck)}."));
            }

            var heldTimer = false;
            // The timer is raised only from Off. If something else already holds it higher,
            // it's left alone and heldTimer stays false, so the end won't lower it.
            if (HoldTimer && _timer is { Level: TimerHoldLevel.Off })
            {
                _timer.Set(TimerHoldLevel.HalfMs);
                // Read back after Set, because Set may not reach the half-millisecond level. Only a
                // confirmed hold gets recorded for undoing.
                heldTimer = _timer.Level == TimerHoldLevel.HalfMs;
            }

            // The state holds only what this boost changed: options that succeeded, programs that
            // really exited, and whether the timer was actually raised. The end undoes exactly
            // that, and it's saved before IsOn is set, so a crash still leaves a record to undo.
            _state = new GameBoostState(_time.GetUtcNow(), changes.Select(o => o.Id).ToList(), closed.Select(a => a.Path!).ToList(), heldTimer, game?.Id);
            _store.Save(_state);
            IsOn = true;
            ActiveItems = Describe(_state);
            BeginSession(game);

            done.Insert(0, game is null
                ? "Game Boost is on. Have a good game.".T()
                : Loc.T($"{game.Name} opened, so Game Boost started. It ends when the game closes."));
            Status = string.Join(" ", done);
            return true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Asks the programs to close as if you clicked their X, then waits (up to the timeout)
    /// for them to actually go. Whatever's still open after that is left alone, because it
    /// may well be sitting on a "save first?" prompt waiting for a human.
    /// </summary>
    private async Task<List<RunningApp>> CloseAsync(IRunningApps running, List<RunningApp> close, CancellationToken ct)
    {
        // Every close is asked for at once, so all the waits overlap. With the 6 s default, a slow
        // program adds at most 6 s in total.
        foreach (var app in close) running.RequestClose(app.ProcessId);
        var wait = _closeWait ?? TimeSpan.FromSeconds(6);
        var until = _time.GetUtcNow() + wait;
        // Checks every 250 ms. Programs still open when the wait ends are left running and aren't
        // recorded as closed, so they are never reopened.
        while (close.Any(a => !running.HasExited(a.ProcessId)) && _time.GetUtcNow() < until)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(250), _time, ct).ConfigureAwait(false);
        }
        return close.Where(a => running.HasExited(a.ProcessId)).ToList();
    }

    private bool CanEnd() => !IsBusy && IsOn;

    [RelayCommand(CanExecute = nameof(CanEnd))]
    private async Task EndAsync()
    {
        await EndCoreAsync("Game Boost is off.".T());
        // Set after the end, so the watch doesn't start a new boost right away while the game it
        // was ending for is still running.
        _waitForGameToClose = true;         // The game may still be running: don't start the boost again until we've seen it close.
    }

    /// <summary>
    /// Undoes everything Game Boost did, whichever way it's being ended. A missing or
    /// unreadable state file still ends the boost, it's just that there's nothing in it to
    /// put back.
    /// </summary>
    private async Task EndCoreAsync(string done)
    {
        // Falls back to the stored state, so a boost left on by an earlier run can still be ended.
        // If both are null, nothing is undone, but the boost is still marked off.
        var state = _state ?? _store.Load();
        IsBusy = true;
        // One line per thing that wasn't undone, so a person can tell what to fix by hand.
        var undo = new List<string>();
        try
        {
            foreach (var id in state?.Tweaks ?? Array.Empty<string>())
            {
                if (!TweakId.TryParse(id, out var tid)) continue;
                // Each is undone on its own, so that one refusing doesn't leave the rest undone.
                var plan = await _cards.RunPlanAsync(
                    "Ending Game Boost".T(),
                    ct => _engine.PlanRevertAsync(RevertRequest.For(tid), ct));
                // A cancel stops here, before the store is cleared, so the boost stays on and End
                // can be pressed again. Anything already undone won't run a second time, so it's
                // reverted again on the next try.
                if (plan is not null && plan.Status == EngineRunStatus.Cancelled)
                {
                    Status = "Cancelled. Game Boost is still on: press End to end it.".T();
                    return;
                }
                // Partial counts as undone. Null, meaning another change was running, or any other
                // status is reported so the user can fix it by hand.
                if (plan is null || (plan.Status != EngineRunStatus.Completed && plan.Status != EngineRunStatus.CompletedWithIssues))
                {
                    var name = _engine.Find(tid) is { } def ? def.Name.T() : id;
                    undo.Add(Loc.T($"{name} wasn't fully undone: use its card or Backups & Fixes."));
                }
            }
            // The timer is put back only when the boost itself set it and it is still at that level.
            if (state?.TimerHeld == true && _timer is { Level: TimerHoldLevel.HalfMs })
            {
                _timer.Set(TimerHoldLevel.Off);
            }
            // Reopen what Game Boost closed; any that can't be reopened are named.
            if (ReopenApps && _apps is not null && state is { ClosedApps.Count: > 0 })
            {
                // Reopen returns an error, or null when it worked. Only the failures are kept and
                // reported.
                var reopened = await Background.RunAsync("Reopening programs",
                    () => state.ClosedApps
                        .Select(p => (path: p, err: _apps.Reopen(p)))
                        .Where(x => x.err is not null)
                        .ToList(), Background.ReadTimeout);
                undo.AddRange(reopened.Select(x => Loc.T($"{x.path} couldn't be reopened ({x.err!}).")));
            }
            // The state is cleared even when some undo steps failed. Those are named in Status to
            // fix by hand, so End doesn't retry them.
            _store.Clear();
            _state = null;
            IsOn = false;
            ActiveItems = Array.Empty<string>();
            Status = undo.Count == 0 ? $"{done} {"Everything it changed is back.".T()}" : $"{done} {string.Join(" ", undo)}";
        }
        finally
        {
            IsBusy = false;
        }
        // Runs after the finally block, so the report is built only once IsBusy is off and
        // everything has been put back. Its "after" reading is then taken without the boost's
        // changes.
        await FinishSessionAsync();         // The report comes once everything is put back.
        await RefreshAppsAsync();           // Re-reads the running programs once more, now reopened ones are back in view
    }

    /// <summary>
    /// Watches for the selected game while the automatic start is on. Not a service, and not
    /// something that outlives the window: a check every few seconds; when the game is seen
    /// running, Game Boost starts on its own, and once it's seen closed, it ends on its own too.
    /// Both go through the same StartCoreAsync/EndCoreAsync the buttons do.
    /// </summary>
    private void Watch()
    {
        // Only one watch loop ever runs. Without any program listing, there is nothing to watch.
        if (_watch is not null || _apps is null) return;
        _watch = new CancellationTokenSource();
        // Started without being awaited. The loop handles its own exceptions and ends when _watch
        // is cancelled.
        WatchAsync(_watch.Token);
    }

    private void StopWatching()
    {
        _watch?.Cancel();
        _watch?.Dispose();
        _watch = null;
    }

    private async Task WatchAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Waits before the first check, so turning on the automatic start doesn't check
                // right away.
                await Task.Delay(WatchInterval, _time, ct);
                await CheckGameAsync();
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // One failed check isn't worth ending or reporting:
                // the next one is a few seconds away anyway.
            }
        }
    }

    public async Task CheckGameAsync()
    {
        // While an automatic boost is on, the game it started for is watched, not the one picked
        // now. So changing the picker doesn't stop the boost from ending when that game closes.
        var started = IsOn ? _state?.AutoGame : null;
        var game = started is not null
            ? Games.FirstOrDefault(g => g.Id == started) ?? SelectedGame
            : SelectedGame;
        // Skips the check while this page or any card is busy, so a start or end never overlaps
        // another change. The next check comes one WatchInterval later.
        if (!AutoStart || _apps is null || game is null || IsBusy || _cards.IsBusy) return;
        bool seen;
        try
        {
            seen = await Background.RunAsync("Looking for your game", () => _apps.IsRunning(game.Programs), Background.ReadTimeout);
        }
        catch (TimeoutException)
        {
            // A check that timed out counts as neither running nor closed. The state doesn't
            // change, and the watch goes on.
            return;                         // One unread check: the next one in a few seconds is as good as this one
        }

        if (!seen)
        {
            // The game being seen closed resets the once-per-run flag, so the next launch can
            // start a boost again.
            _waitForGameToClose = false;
            // Only a boost this game started ends by itself. A boost started by hand has no
            // AutoGame and is left on.
            if (IsOn && _state?.AutoGame == game.Id)
            {
                await EndCoreAsync(Loc.T($"{game.Name} closed, so Game Boost ended."));
            }
            return;
        }

        // Only one start per run of the game: the flag is set before the start runs, so a check
        // that comes while the start is still in progress can't start a second boost.
        if (IsOn || _waitForGameToClose || Lock.IsLocked) return;
        _waitForGameToClose = true;
        // False means another change held the engine before anything was turned on, so the flag is
        // cleared and the next check tries again.
        if (!await StartCoreAsync(game))
        {
            _waitForGameToClose = false;    // Nothing got turned on (for instance, busy): keep watching, and try again next time around
        }
    }

    private List<string> Describe(GameBoostState s)
    {
        var lines = new List<string>();
        lines.AddRange(s.Tweaks.Select(id =>
        {
            if (TweakId.TryParse(id, out var tid) && _engine.Find(tid) is { } def) return def.Name.T();
            return id;
        }));
        var closed = s.ClosedApps.Count;
        if (closed > 0) lines.Add(ReopenApps
            ? Loc.T(closed, $"Closed {closed} program, reopened when you end it", $"Closed {closed} programs, reopened when you end it")
            : Loc.T(closed, $"Closed {closed} program", $"Closed {closed} programs"));
        if (s.TimerHeld) lines.Add("Holding a 0.5 ms timer".T());
        if (s.AutoGame is not null) lines.Add("Ends by itself when the game closes".T());
        // A boost where every option was already on and nothing closed still shows one line.
        if (lines.Count == 0) lines.Add("Nothing needed changing".T());
        return lines;
    }

    /// <summary>One Game Boost session's report data: the heat samples and the process reading from its start.</summary>
    private sealed class Session
    {
        public Session(string? game, IReadOnlyList<string> programs, DateTimeOffset started)
        {
            Game = game;
            Programs = programs;
            Started = started;
            Stop = new CancellationTokenSource();
            Heat = new List<ThermalSample>();
            Before = Task.FromResult<IReadOnlyList<ProcessReading>?>(null);
            Watching = Task.CompletedTask;
        }

        public string? Game { get; }
        public IReadOnlyList<string> Programs { get; }
        public DateTimeOffset Started { get; }
        public CancellationTokenSource Stop { get; }
        public List<ThermalSample> Heat { get; }
        public Task<IReadOnlyList<ProcessReading>?> Before { get; set; }
        public Task Watching { get; set; }
    }
}
