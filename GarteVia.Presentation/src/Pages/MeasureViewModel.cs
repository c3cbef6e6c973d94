/*
 * Records a chosen game's frame times through IFrameCapture, turns them into FPS statistics and
 * saves each run in MeasureStore, labelled Before or After. A recording starts in one of two ways:
 * MeasureCommand runs it after a countdown, and the global shortcut starts and stops it. Both go
 * through RecordAsync, which also samples hardware and per-process usage about once a second when
 * those readers are set. Saved runs feed the comparison of the newest Before with the After that
 * follows it, the eight-row history, the per-game chart and the shareable picture. IsBusy is held
 * for the whole of a download or recording; it gates the commands and stops the Before/After
 * choice from changing during a run.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using GarteVia.Core.Abstractions;
using GarteVia.Core.GameBoost;
using GarteVia.Core.Games;
using GarteVia.Core.Localization;
using GarteVia.Core.Measure;
using GarteVia.Core.Monitoring;
using GarteVia.Presentation.Charts;
using GarteVia.Presentation.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// Measure FPS: record a game before changing anything and again after,
/// then show what changed. Frames are captured with Intel's free PresentMon,
/// downloaded the first time and checked before every use.
/// </summary>
public sealed partial class MeasureViewModel : PageViewModel
{
    /// <summary>
    /// Source of frame times; its IsReady decides the tool text and whether the shortcut may start
    /// a recording.
    /// </summary>
    private readonly IFrameCapture capture;
    /// <summary>
    /// Every read below calls Load again rather than keeping a copy, so the comparison, history and
    /// chart reflect a run as soon as Add has stored it.
    /// </summary>
    private readonly MeasureStore store;
    private readonly IRunningApps apps;
    private readonly IGameActivity games;
    private readonly TimeProvider time;

    public MeasureViewModel(IFrameCapture capture, MeasureStore store,
        IRunningApps apps, IGameActivity games, TimeProvider time)
    {
        this.capture = capture;
        this.store = store;
        this.apps = apps;
        this.games = games;
        this.time = time;
        // Starts at the logical processor count; an object initializer can still replace it,
        // because init setters run after the constructor.
        Cores = Environment.ProcessorCount;
        // The three lengths offered in the picker, in seconds.
        Lengths = new[]
        {
            new MeasureLength(Loc.T("30 seconds"), 30),
            new MeasureLength(Loc.T("1 minute"), 60),
            new MeasureLength(Loc.T("2 minutes"), 120),
        };
    }

    public override string Key => "measure";
    public override string Title => Loc.T("Measure FPS");
    public override string Icon => "activity";
    public override string Subtitle => Loc.T("Your game's FPS and 1% lows, before and after you optimise.");

    public string Intro => Loc.T(
        "Measure a game before you change anything, then again after. Play the same scene for the same time both times: results from different scenes can't be compared.");

    /// <summary>
    /// Switches wording on capture.IsReady; a change to IsToolReady raises this property again so
    /// the text follows a finished download.
    /// </summary>
    public string ToolText => capture.IsReady
        ? Loc.T($"Uses Intel's free PresentMon {PresentMonRelease.Version} (open source), checked before every use.")
        : Loc.T($"Uses Intel's free PresentMon {PresentMonRelease.Version} (open source, 1 MB). It's downloaded from Intel's GitHub page the first time and checked before every use.");

    public string NoiseNote => Loc.T(
        "Between two runs of the same scene, differences under about 3% in average FPS, 10% in the 1% low and 20% in the 0.1% low are normal. Measure twice if a result surprises you.");

    /// <summary>
    /// Reads the hardware every second while a measurement runs.
    /// </summary>
    public IThermalProbe? Thermals { get; init; }

    /// <summary>
    /// A copy of capture.IsReady, taken when the page is shown and after a download; a change
    /// re-evaluates MeasureCommand.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(MeasureCommand))]
    [NotifyPropertyChangedFor(nameof(ToolText))]
    public partial bool IsToolReady { get; private set; }

    /// <summary>
    /// Disables both the measure and download commands while true; set and cleared in finally
    /// blocks so a failure can't leave the page locked.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(MeasureCommand))]
    [NotifyCanExecuteChangedFor(nameof(GetToolCommand))]
    public partial bool IsBusy { get; private set; }

    [ObservableProperty] public partial string? ThermalNote { get; private set; }

    [ObservableProperty] public partial string? ThermalInfo { get; private set; }

    /// <summary>
    /// Null when no process reader is wired in.
    /// </summary>
    public IProcessUsage? Processes { get; init; }

    /// <summary>The processor's core count, used to read a process's share.</summary>
    public int Cores { get; init; }

    [ObservableProperty] public partial string? StutterNote { get; private set; }

    [ObservableProperty] public partial string? StutterInfo { get; private set; }

    /// <summary>
    /// Which other program was busy while the game stuttered. Each pair of
    /// neighbouring snapshots gives a slice of what every program used over
    /// that gap.
    /// </summary>
    private IReadOnlyList<StutterSuspect> FindSuspects(MeasureTarget target,
        IReadOnlyList<double> frameMs,
        List<(TimeSpan Offset, IReadOnlyList<ProcessReading> Programs)> snapshots)
    {
        // Sorting puts the snapshots in time order whatever order they were added in. Zipping each
        // one with its successor gives n-1 slices for n snapshots, and slices with no length are
        // dropped, so fewer than two snapshots yield no slices.
        var at = snapshots.OrderBy(s => s.Offset).ToList();
        var slices = at.Zip(at.Skip(1), (a, b) => new UsageSlice(a.Offset, b.Offset,
                BusyPrograms.Between(a.Programs, b.Programs, b.Offset - a.Offset, Cores)))
            .Where(s => s.To > s.From).ToList();
        // The game's own process is excluded by its file name without extension, so a program of
        // "game.exe" is excluded as "game".
        return StutterFinder.Suspects(FrameTimes.StutterTimes(frameMs, 2000), slices,
            // The game itself isn't a suspect.
            [Path.GetFileNameWithoutExtension(target.Program)], 3);
    }

    /// <summary>
    /// The suspects as the line that goes under the note.
    /// </summary>
    public static string StutterText(IReadOnlyList<StutterSuspect> suspects)
    {
        // Loc.T with a count picks the singular or plural sentence from s.Total. ByCpu chooses
        // between the processor wording with peak percent and the disk wording with peak
        // read/write rate.
        var lines = suspects.Select(s =>
            s.ByCpu
                ? Loc.T(s.Total, $"{s.DisplayName} was busy at {s.Stutters} of the {s.Total} stutter (processor up to {s.PeakCpuPercent.ToString("0", CultureInfo.CurrentCulture)} %).",
                    $"{s.DisplayName} was busy at {s.Stutters} of the {s.Total} stutters (processor up to {s.PeakCpuPercent.ToString("0", CultureInfo.CurrentCulture)} %).")
                : Loc.T(s.Total, $"{s.DisplayName} was busy at {s.Stutters} of the {s.Total} stutter (reading and writing up to {BusyPrograms.RateText(s.PeakIoBytesPerSecond)}).",
                    $"{s.DisplayName} was busy at {s.Stutters} of the {s.Total} stutters (reading and writing up to {BusyPrograms.RateText(s.PeakIoBytesPerSecond)})."));
        // The suspects' sentences are joined by spaces and always followed by the same advice
        // sentence.
        return string.Join(" ", lines) + " "
            + Loc.T("Close it while you play, or pause it: sync, backup and update programs can usually be paused from their icon by the clock.");
    }

    public IResultPictures? Pictures { get; init; }

    public bool HasPictures => Pictures is not null;

    /// <summary>The computer's name, for the picture.</summary>
    public Func<string>? PcName { get; init; }

    /// <summary>Where the "saved" message goes, when the caller has one.</summary>
    public IToastService? Toasts { get; init; }

    public IShellActions? Shell { get; init; }

    /// <summary>The picture of the latest measurement, or null without two.</summary>
    public ResultPicture? Picture()
    {
        var target = Target;
        // Null unless a target is selected, it has a Before followed by an After, and the
        // comparison has at least one line.
        if (target is null || LatestPair(target.Program) is not (_, var after)
            || Comparison is not { Count: > 0 } comparison)
        {
            return null;
        }
        // The date is the After run's time converted to the local time zone.
        return new ResultPicture(Loc.T("Before and after"), target.Name,
            TimeZoneInfo.ConvertTime(after.When, time.LocalTimeZone)
                .ToString(Loc.T("d MMM yyyy"), Loc.DateCulture),
            comparison, PcName?.Invoke() ?? string.Empty,
            Loc.T($"Measured with Intel PresentMon in Combo's Tweaks, {after.Seconds} s each, the same scene both times.")
            + " " + Loc.T("Grey: within normal run-to-run variation."));
    }

    [RelayCommand]
    private async Task SavePictureAsync()
    {
        if (Pictures is null || Picture() is not { } picture)
        {
            return;
        }
        // Game name and date joined by a space; characters the file system forbids become '-', so
        // "A/B" becomes "A-B".
        var name = new string(string.Concat(picture.Game, " ", picture.When)
            .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray()) + ".png";
        try
        {
            // The toast and folder view appear only when SaveAsync returns a path that
            // WinPath.TryParse accepts; a null path shows nothing.
            if (await Pictures.SaveAsync(picture, name) is { } path && WinPath.TryParse(path, out var windows))
            {
                Toasts?.Show(ToastKind.Success, Loc.T("Picture saved"), Loc.T($"Saved as {windows.Name}."));
                Shell?.ShowInFolder(windows);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors become an error toast; any other exception propagates to
            // the command.
            Toasts?.Show(ToastKind.Error, Loc.T("The picture couldn't be saved"), error.Message);
        }
    }

    [RelayCommand]
    private void CopyPicture()
    {
        if (Pictures is null || Picture() is not { } picture)
        {
            return;
        }
        // Copy returning false is reported as the clipboard being held by another program.
        if (Pictures.Copy(picture))
        {
            Toasts?.Show(ToastKind.Success, Loc.T("Picture copied"), Loc.T("Paste it into Discord or any chat."));
        }
        else
        {
            Toasts?.Show(ToastKind.Error, Loc.T("Couldn't copy the picture"),
                Loc.T("Another program is using the clipboard. Try again in a moment."));
        }
    }

    /// <summary>
    /// The OS layer, when there is one, for the start-and-stop hotkey.
    /// </summary>
    public IHotkeyHost? Hotkey { get; init; }

    public SettingsStore? Settings { get; init; }

    public bool HasHotkey => Hotkey is not null;

    public string HotkeyName
    {
        get
        {
            // Settings are loaded on every read. A stored key outside MeasureShortcuts.All, or no
            // stored key at all, falls back to Ctrl+Shift+F10.
            var stored = Settings?.Load().MeasureHotkeyKeys;
            return stored is not null && MeasureShortcuts.All.Contains(stored)
                ? stored : "Ctrl+Shift+F10";
        }
    }

    public IReadOnlyList<string> HotkeyChoices => MeasureShortcuts.All;

    /// <summary>
    /// The key the shortcut uses, from its own list. A choice that can't be
    /// registered is refused and the previous key is put back.
    /// </summary>
    public string HotkeyChoice
    {
        get => HotkeyName;
        set
        {
            // previous is read before anything changes, so it can be registered again if the new
            // key is refused.
            var previous = HotkeyName;
            // Without settings, with the same key, or with a key outside the list, nothing changes
            // and no notification is raised.
            if (Settings is null || value == previous || !MeasureShortcuts.All.Contains(value))
            {
                return;
            }
            // Registration is swapped only while the shortcut is on; when it is off, only the
            // stored choice changes.
            if (HotkeyOn && Hotkey is { } host)
            {
                host.Unregister();
                // The old key is released first, so a failed Register leaves no shortcut until the
                // previous one is put back.
                if (!host.Register(value, OnHotkey))
                {
                    Status = Loc.T($"{value} is already used by another program, so it can't start recordings here.");
                    host.Register(previous, OnHotkey);
                    // Raising the change without saving makes the picker read HotkeyName again and
                    // snap back to the stored key.
                    OnPropertyChanged(nameof(HotkeyChoice));
                    return;
                }
            }
            // Saved only after the new key registered, or when no registration was needed.
            Settings.Save(Settings.Load() with { MeasureHotkeyKeys = value });
            OnPropertyChanged(nameof(HotkeyChoice));
            OnPropertyChanged(nameof(HotkeyName));
            OnPropertyChanged(nameof(HotkeyTitle));
        }
    }

    public string HotkeyTitle => Loc.T($"Start and stop with {HotkeyName}");

    public string HotkeyNote => Loc.T(
        "Press it in the game to start recording (you hear a sound), and again to stop and save, without switching windows. Up to 5 minutes. Off by default: it's a shortcut for the whole PC.");

    /// <summary>
    /// Whether the start-and-stop shortcut is registered, kept in the settings.
    /// </summary>
    public bool HotkeyOn
    {
        // False when there is no settings store.
        get => Settings?.Load().MeasureHotkey == true;
        set
        {
            // Needs both the OS hotkey host and the settings store; setting the value it already
            // has does nothing.
            if (Hotkey is not { } host || Settings is not { } store || value == HotkeyOn)
            {
                return;
            }
            // When registration fails, the stored flag stays off and the raised change makes the
            // toggle read false again.
            if (value && !host.Register(HotkeyName, OnHotkey))
            {
                Status = Loc.T($"{HotkeyName} is already used by another program, so it can't start recordings here.");
                OnPropertyChanged(nameof(HotkeyOn));
                return;
            }
            // Switching off releases the key before the flag is saved.
            if (!value)
            {
                host.Unregister();
            }
            store.Save(store.Load() with { MeasureHotkey = value });
            OnPropertyChanged(nameof(HotkeyOn));
        }
    }

    /// <summary>
    /// Registers the shortcut again when it is switched on.
    /// </summary>
    public void RestoreHotkey()
    {
        // Leaves the stored flag on when registration fails; only the status line reports it.
        if (Hotkey is not null && HotkeyOn && !Hotkey.Register(HotkeyName, OnHotkey))
        {
            Status = Loc.T($"{HotkeyName} is already used by another program, so it can't start recordings here.");
        }
    }

    /// <summary>
    /// Starts the measurement of the game that's running, or stops it.
    /// </summary>
    public void OnHotkey()
    {
        // A second press while a shortcut recording runs only cancels it; RecordAsync then saves
        // what was captured, and the cue plays the stop sound.
        if (_hotkeyStop is { } stop)
        {
            stop.Cancel();
            Hotkey?.Cue(false);
            return;
        }
        // Presses are ignored during a download or another recording, and before the capture tool
        // is ready.
        if (IsBusy || !capture.IsReady)
        {
            return;
        }
        // Prefers the game the activity service reports as running, using the display name of a
        // known game or the raw name otherwise; with nothing running, it falls back to the
        // selected target.
        var running = games?.RunningGame;
        var game = running is null ? Target
            : new MeasureTarget(GamePrograms.Known.Contains(GamePrograms.Canonical(running))
                ? KnownGames.NameFor(GamePrograms.Canonical(running)) : running, GamePrograms.Canonical(running));
        if (game is null)
        {
            Status = Loc.T("No game was found to record. Start the game first, or pick it here.");
            return;
        }
        // The source is stored before recording starts so the next press finds it and stops the
        // run.
        var cancellation = new CancellationTokenSource();
        _hotkeyStop = cancellation;
        Hotkey?.Cue(true);
        // Not awaited: the key handler returns at once while the recording continues.
        _ = RecordUntilStoppedAsync();

        async Task RecordUntilStoppedAsync()
        {
            try
            {
                // No countdown, because the key is pressed from inside the game; HotkeyMaxSeconds
                // caps the run when no second press comes.
                await RecordAsync(game, HotkeyMaxSeconds, false, cancellation.Token);
            }
            finally
            {
                // Clearing the field lets the next press start a new recording, including after a
                // failed one.
                _hotkeyStop = null;
                cancellation.Dispose();
            }
        }
    }

    /// <summary>
    /// Non-null exactly while a shortcut recording runs; OnHotkey uses it to tell a start press
    /// from a stop press.
    /// </summary>
    private CancellationTokenSource? _hotkeyStop;

    /// <summary>Five minutes, the longest a shortcut recording runs.</summary>
    public const int HotkeyMaxSeconds = 300;

    /// <summary>Seconds to get the game into frame before counting starts.</summary>
    public TimeSpan Countdown { get; init; } = TimeSpan.FromSeconds(10);

    [ObservableProperty] public partial string Status { get; private set; } = string.Empty;

    public ObservableCollection<MeasureTarget> Targets { get; } = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(MeasureCommand))]
    [NotifyPropertyChangedFor(nameof(Comparison))]
    [NotifyPropertyChangedFor(nameof(HasComparison))]
    public partial MeasureTarget? Target { get; set; }

    public IReadOnlyList<MeasureLength> Lengths { get; }

    [ObservableProperty] public partial MeasureLength Length { get; set; } = new(Loc.T("1 minute"), 60);

    [ObservableProperty] public partial bool IsBefore { get; set; } = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasResult))]
    public partial IReadOnlyList<MeasureLine> Result { get; private set; } = [];

    public bool HasResult => Result.Count > 0;

    /// <summary>
    /// The current game's numbers against its own last before, so the user
    /// doesn't have to remember what they scored.
    /// </summary>
    public IReadOnlyList<MeasureLine> Comparison => Target is { } target
        ? Compare(target.Program) : [];

    public bool HasComparison => Comparison.Count > 0;

    [ObservableProperty] public partial IReadOnlyList<MeasureHistoryRow> History { get; private set; } = [];

    public ObservableCollection<MeasureTarget> HistoryGames { get; } = [];

    partial void OnTargetChanged(MeasureTarget? value)
    {
        // After a saved Before the next run is the After; otherwise it's a
        // Before. Left alone while a recording runs.
        if (value is not null && !IsBusy)
        {
            // The store's last run for this game decides the label, so if that run was After or
            // there is none, the next one is Before, and only a saved Before makes it After.
            var last = store.Load().LastOrDefault(
                r => r.Game.Equals(value.Program, StringComparison.OrdinalIgnoreCase));
            IsBefore = last is null || last.Label != MeasureLabel.Before;
        }
        // The history chart follows the game being measured.
        if (value is not null && HistoryGames.FirstOrDefault(
            h => h.Program.Equals(value.Program, StringComparison.OrdinalIgnoreCase)) is { } found)
        {
            // Setting HistoryGame runs OnHistoryGameChanged, which redraws the chart for that
            // game.
            HistoryGame = found;
        }
    }

    /// <summary>The game whose saved measurements the chart is drawing.</summary>
    [ObservableProperty] public partial MeasureTarget? HistoryGame { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasHistoryChart))]
    public partial IReadOnlyList<FpsHistoryPoint> HistoryPoints { get; private set; } = [];

    /// <summary>A line needs two points.</summary>
    public bool HasHistoryChart => HistoryPoints.Count >= 2;

    /// <summary>What the best-ever numbers are, under the chart.</summary>
    [ObservableProperty] public partial string HistorySummary { get; private set; } = string.Empty;

    /// <summary>
    /// Every change of the chart's game redraws it, whether the user or RefreshHistory made the
    /// change.
    /// </summary>
    partial void OnHistoryGameChanged(MeasureTarget? value) => RefreshChart();

    /// <summary>
    /// Targets are refreshed before history so that, on first show, RefreshHistory can fall back to
    /// the selected target when choosing the chart's game.
    /// </summary>
    public override Task OnShownAsync()
    {
        IsToolReady = capture.IsReady;
        RefreshTargets();
        RefreshHistory();
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void RefreshTargets()
    {
        // Keeps the current selection across a refresh; with none, it aims for the running game.
        var keep = Target?.Program ?? games?.RunningGame;
        Targets.Clear();
        // An app without a path gets ".exe" appended unless it already ends with it, so "notepad"
        // becomes "notepad.exe". Duplicates by file name, compared case-insensitively, keep their
        // first entry.
        List<MeasureTarget> candidates = [.. (apps?.List() ?? [])
            .Select(a => (App: a, File: a.Path is null ? a.Name + (a.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? "" : ".exe") : Path.GetFileName(a.Path)))
            // The app itself isn't a game to measure.
            .Where(x => !x.File.Equals("GarteVia.exe", StringComparison.OrdinalIgnoreCase))
            .DistinctBy(x => x.File, StringComparer.OrdinalIgnoreCase)
            // Known games first, then the rest a..z.
            .OrderByDescending(x => GamePrograms.Known.Contains(x.File))
            .ThenBy(x => x.App.Title, StringComparer.CurrentCultureIgnoreCase)
            .Select(x => new MeasureTarget(GamePrograms.Known.Contains(x.File)
                ? KnownGames.NameFor(x.File) : $"{x.App.Title} ({x.File})", x.File))];
        foreach (var target in candidates)
        {
            Targets.Add(target);
        }
        // Tries the kept program in canonical form, then the first known game in the list, then
        // the first entry; an empty list leaves Target null, which disables MeasureCommand.
        Target = Targets.FirstOrDefault(t => keep is not null && t.Program.Equals(
            GamePrograms.Canonical(keep), StringComparison.OrdinalIgnoreCase))
            // Otherwise a known game that's running, so the one people come
            // to measure is there without scrolling.
            ?? Targets.FirstOrDefault(t => GamePrograms.Known.Contains(t.Program))
            ?? Targets.FirstOrDefault();
    }

    /// <summary>
    /// Only one download or recording at a time.
    /// </summary>
    private bool CanGetTool() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanGetTool))]
    private async Task GetToolAsync()
    {
        // IsBusy also disables MeasureCommand, so no recording can start while the tool is
        // downloading.
        IsBusy = true;
        Status = Loc.T("Downloading PresentMon from Intel's GitHub page…");
        try
        {
            // Progress callbacks update Status with a percentage of bytes received. A null status
            // from GetReadyAsync means success; any other text is shown as the outcome.
            var status = await capture.GetReadyAsync(new Progress<long>(
                bytes => Status = Loc.T($"Downloading PresentMon… {bytes * 100 / Math.Max(1L, 980320L)}%")), CancellationToken.None);
            IsToolReady = capture.IsReady;
            Status = status ?? Loc.T("PresentMon is ready (checked).");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Measuring needs the tool, an idle page and a selected game.
    /// </summary>
    private bool CanMeasure() => IsToolReady && !IsBusy && Target is not null;

    [RelayCommand(CanExecute = nameof(CanMeasure))]
    private Task MeasureAsync() => Target is { } target
        ? RecordAsync(target, Length.Seconds, true) : Task.CompletedTask;

    /// <summary>
    /// Countdown, then the capture, then sampling once per tick, then analysis, saving and
    /// refreshing the page. A cancellable stop token marks a shortcut run: it changes the status
    /// wording and how the recorded length is worked out.
    /// </summary>
    private async Task RecordAsync(MeasureTarget target, int seconds, bool countdown,
        CancellationToken stop = default)
    {
        // Earlier results and notes are cleared first so nothing from the previous run shows
        // beside the new status.
        IsBusy = true;
        Result = [];
        ThermalNote = null;
        ThermalInfo = null;
        StutterNote = null;
        StutterInfo = null;
        // Filled from background tasks during the capture loop; each tick waits for its own tasks
        // before the next begins.
        var readings = new List<ThermalSample>();
        var snapshots = new List<(TimeSpan Offset, IReadOnlyList<ProcessReading> Programs)>();
        try
        {
            // Time to switch from the app to the game before recording starts.
            var wait = countdown ? (int)Countdown.TotalSeconds : 0;
            while (wait > 0)
            {
                Status = Loc.T($"Switch to {target.Name} now: recording starts in {wait} s.");
                await Task.Delay(TimeSpan.FromSeconds(1), time);
                wait--;
            }
            // The stopwatch times the actual length of a run stopped by key; the TimeProvider
            // stamp gives the snapshots their offsets.
            var stopwatch = Stopwatch.GetTimestamp();
            var stamp = time.GetTimestamp();
            // Started after the countdown, so the countdown seconds are not recorded.
            var recording = capture.CaptureAsync(target.Program, TimeSpan.FromSeconds(seconds), CancellationToken.None, stop);
            wait = seconds;
            // Ends when the planned seconds have ticked down or the capture finishes first, such
            // as on a stop key; the capture is awaited again after the loop in either case.
            while (wait > 0 && !recording.IsCompleted)
            {
                Status = stop.CanBeCanceled
                    ? Loc.T($"Recording {target.Name}… press {HotkeyName} again to stop ({wait} s at most).")
                    : Loc.T($"Recording {target.Name}… {wait} s left. Keep playing.");
                // The one-second delay starts before sampling, so the sampling time counts toward
                // the second rather than adding to it.
                var pause = Task.Delay(TimeSpan.FromSeconds(1), time);
                List<Task> work = [];
                // Skips the first two ticks: with 60 s, wait is 60 and then 59, neither below 59,
                // so the first reading is taken when wait is 58.
                if (Thermals is { } probe && wait < seconds - 1)
                {
                    // Hardware readings run beside the frame capture, skipping
                    // the first seconds.
                    work.Add(Task.Run(() => readings.Add(probe.Sample())));
                }
                if (Processes is { } usage)
                {
                    var at = time.GetElapsedTime(stamp);
                    // Only processes using at least 1 << 20 bytes (1 MiB) of memory are kept in
                    // each snapshot.
                    work.Add(Task.Run(() => snapshots.Add((at, usage.Read().Where(p => p.MemoryBytes >= 1 << 20).ToList()))));
                }
                // Both readings finish before the tick waits on the capture or the second,
                // whichever ends first.
                await Task.WhenAll(work);
                await Task.WhenAny(recording, pause);
                wait--;
            }
            Status = Loc.T("Working it out…");
            // A capture error ends the run with its text as the status, and nothing is saved.
            var captured = await recording;
            if (captured.Error is { } error)
            {
                Status = error;
                return;
            }
            // Frame times are trimmed by AfterWarmUp before analysis; a null result is treated as
            // too few frames, and nothing is saved.
            var stats = FrameTimes.Analyse(FrameTimes.AfterWarmUp(captured.FrameMs, 2000));
            if (stats is null)
            {
                Status = Loc.T($"Too few frames were recorded. Make sure {target.Name} is running and you're playing, not in a menu.");
                return;
            }
            // The label is read here, at save time, so changing the Before/After choice during the
            // recording still counts.
            var label = IsBefore ? MeasureLabel.Before : MeasureLabel.After;
            var thermals = Core.Measure.Thermals.Summarize(readings);
            // What the run actually took: the planned length when the timer
            // ran out, the elapsed time when the recording stops on a key.
            var recordedSeconds = stop.IsCancellationRequested
                ? Math.Max(1, (int)Math.Round(Stopwatch.GetElapsedTime(stopwatch).TotalSeconds))
                : seconds;
            // Without a process reader, suspects stay null, which leaves both stutter notes empty
            // below.
            var suspects = Processes is null ? null : FindSuspects(target, captured.FrameMs, snapshots);
            store.Add(new MeasureRun(target.Program, time.GetUtcNow(), label, recordedSeconds, stats, thermals, suspects));
            // The statistic lines come first, then any hardware lines.
            Result =
            [
                .. Lines(stats),
                .. (thermals is null ? [] : Core.Measure.Thermals.Lines(thermals)
                    .Select(l => new MeasureLine(l.Item1, l.Item2, null, false, l.Item3))),
            ];
            ThermalNote = thermals is null ? null : Core.Measure.Thermals.Advice(thermals);
            // The general temperature hint is shown only when the graphics card's peak is known
            // and no advice was given.
            ThermalInfo = thermals?.GpuMaxTempC is { } graphics && ThermalNote is null
                ? Loc.T("Under load, 60–80 °C is normal for most graphics cards.")
                : null;
            if (suspects is not null)
            {
                // An empty suspect list gives the reassurance line instead of the note.
                StutterNote = suspects.Count == 0 ? null : StutterText(suspects);
                StutterInfo = suspects.Count == 0
                    ? Loc.T("No other program was suddenly busy when the game stuttered, so the stutters likely come from the game itself (loading shaders or a new area) or a driver.")
                    : null;
            }
            // The message uses the label of the run just saved, before IsBefore is switched below.
            Status = IsBefore
                ? Loc.T($"Saved as Before. Optimise, restart {target.Name} if a change asks for it, then measure the same scene as After.")
                : Loc.T("Saved as After. The comparison is below.");
            // Almost everyone measures the game before optimising and again
            // after, so once a Before exists, the next one is the After: no
            // second trip to the selector for the common case.
            IsBefore = false;
            // Comparison has no setter that raises change, so it and HasComparison are raised by
            // hand after the store changed.
            RefreshHistory();
            OnPropertyChanged(nameof(Comparison));
            OnPropertyChanged(nameof(HasComparison));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The measured numbers, one line each. The 0.1% low is left out when
    /// there weren't enough frames for it.
    /// </summary>
    private static List<MeasureLine> Lines(FrameStats stats) =>
    [
        new(Loc.T("Average FPS"), Fps(stats.AverageFps)),
        new(Loc.T("1% low"), Fps(stats.Low1Fps)),
        new(Loc.T("0.1% low"), stats.Low01Fps is { } f01 ? Fps(f01) : Loc.T("not enough frames")),
        new(Loc.T("Stutters"), stats.Stutters.ToString(CultureInfo.CurrentCulture)),
        new(Loc.T("Frames"), Loc.T($"{stats.Frames:N0} in {stats.Seconds:0} s")),
    ];

    /// <summary>The newest Before and the After recorded after it for the game, if any.</summary>
    private (MeasureRun before, MeasureRun after)? LatestPair(string program)
    {
        // Runs for this game, kept in store order.
        var runs = store.Load().Where(r => r.Game.Equals(program, StringComparison.OrdinalIgnoreCase)).ToList();
        var latestBefore = runs.FindLastIndex(r => r.Label == MeasureLabel.Before);
        // With runs B1, A1, B2, the newest Before is B2 and no After follows it, so the result is
        // null and the comparison stays empty until an After is saved.
        if (latestBefore >= 0 && runs.Skip(latestBefore + 1).LastOrDefault(r => r.Label == MeasureLabel.After) is { } after)
        {
            return (runs[latestBefore], after);
        }
        return null;
    }

    private List<MeasureLine> Compare(string program)
    {
        // No pair means no comparison lines at all.
        if (LatestPair(program) is not ({ } before, { } after))
        {
            return [];
        }
        // The thresholds match the normal run-to-run spread given in NoiseNote: 3% for average FPS
        // and 10% for the 1% low.
        List<MeasureLine> lines =
        [
            Line(Loc.T("Average FPS"), before.Stats.AverageFps, after.Stats.AverageFps, 0.03),
            Line(Loc.T("1% low"), before.Stats.Low1Fps, after.Stats.Low1Fps, 0.10),
        ];
        if (before.Stats.Low01Fps is { } beforeLow && after.Stats.Low01Fps is { } afterLow)
        {
            // Shown with its change text when both runs have it, but never marked better or worse.
            lines.Add(Line(Loc.T("0.1% low"), beforeLow, afterLow, 0.20) with { Better = false, Worse = false });
        }
        // Stutters are shown as before → after with no change text.
        lines.Add(new MeasureLine(Loc.T("Stutters"),
            $"{before.Stats.Stutters} → {after.Stats.Stutters}", Better: false));
        return lines;

        MeasureLine Line(string label, double was, double now, double noise)
        {
            // A change counts only if its size reaches the noise level; if Change returns 0.05 for
            // average FPS, that passes 0.03 and, being positive, is marked Better.
            var change = FrameTimes.Change(was, now);
            var notable = Math.Abs(change) >= noise;
            return new MeasureLine(label, Fps(was) + " → " + Fps(now),
                FrameTimes.ChangeText(change, noise), notable && change > 0, notable && change < 0);
        }
    }

    private void RefreshHistory()
    {
        // The store returns runs oldest first, so reversing them puts the newest first.
        var runs = store.Load();
        List<MeasureHistoryRow> rows = [];
        // Newest first, up to eight.
        rows.AddRange(runs.AsEnumerable().Reverse().Take(8).Select(r =>
        {
            // Each row's time is converted to the local zone before formatting.
            var when = TimeZoneInfo.ConvertTime(r.When, time.LocalTimeZone)
                .ToString(Loc.T("d MMM, HH:mm"), Loc.DateCulture);
            return new MeasureHistoryRow(when, GameName(r.Game),
                r.Label == MeasureLabel.Before ? Loc.T("Before") : Loc.T("After"),
                Fps(r.Stats.AverageFps) + " FPS",
                Loc.T($"1% low {Fps(r.Stats.Low1Fps)}"));
        }));
        History = rows;
        // The game on the Measure page when possible, else the most recent.
        var keep = HistoryGame?.Program ?? Target?.Program;
        // Games are listed newest first; Distinct keeps each game's first occurrence, which is its
        // most recent run.
        HistoryGames.Clear();
        foreach (var program in runs.AsEnumerable().Reverse()
            .Select(r => r.Game).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            HistoryGames.Add(new MeasureTarget(GameName(program), program));
        }
        // Keeps the chart's current game, else the page's target, else the most recently measured
        // game.
        var selected = HistoryGames.FirstOrDefault(h => keep is not null
            && h.Program.Equals(keep, StringComparison.OrdinalIgnoreCase))
            ?? HistoryGames.FirstOrDefault();
        // The binding only notices a change; re-selecting the same game
        // after a new measurement still has to redraw.
        if (selected == HistoryGame)
        {
            // Assigning the same game raises no change, so the chart is redrawn directly to show
            // the new run.
            RefreshChart();
            return;
        }
        HistoryGame = selected;
    }

    /// <summary>
    /// Draws the selected game's measurements as a line, oldest on the left,
    /// and writes the best runs next to it.
    /// </summary>
    private void RefreshChart()
    {
        // No selected game gives an empty chart and summary.
        var program = HistoryGame?.Program;
        var runs = program is null ? [] : store.Load()
            .Where(r => r.Game.Equals(program, StringComparison.OrdinalIgnoreCase)).ToList();
        List<FpsHistoryPoint> points = [];
        // Points follow store order, so the oldest run is on the left; Before runs are flagged for
        // the chart.
        points.AddRange(runs.Select(r => new FpsHistoryPoint(
            r.Stats.AverageFps, r.Stats.Low1Fps, r.Label == MeasureLabel.Before, Day(r.When))));
        HistoryPoints = points;
        if (runs.Count < 2)
        {
            HistorySummary = string.Empty;
            return;
        }
        // With at least two runs MaxBy can't return null; the best average and best 1% low may
        // come from different runs.
        var best = runs.MaxBy(r => r.Stats.AverageFps)!;
        var bestLow = runs.MaxBy(r => r.Stats.Low1Fps)!;
        HistorySummary = Loc.T(runs.Count, $"{runs.Count} measurement, oldest on the left.",
            $"{runs.Count} measurements, oldest on the left.")
            + " " + Loc.T($"Best average {Fps(best.Stats.AverageFps)} FPS ({Day(best.When)}), best 1% low {Fps(bestLow.Stats.Low1Fps)} ({Day(bestLow.When)}).");
    }

    /// <summary>
    /// The run's day in the local time zone, formatted for the chart and summary.
    /// </summary>
    private string Day(DateTimeOffset when) => TimeZoneInfo.ConvertTime(when, time.LocalTimeZone)
        .ToString(Loc.T("d MMM"), Loc.DateCulture);

    /// <summary>
    /// Known game programs show their display name; any other program shows its file name.
    /// </summary>
    private static string GameName(string program) => GamePrograms.Known.Contains(program)
        ? KnownGames.NameFor(program) : program;

    /// <summary>
    /// Math.Round uses banker's rounding, so 59.5 shows as 60 and 58.5 as 58.
    /// </summary>
    private static string Fps(double fps) => Math.Round(fps).ToString("0", CultureInfo.CurrentCulture);
}
