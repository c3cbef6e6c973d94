/*
 * Drives a timer-resolution page with three flows. It shows the current, finest and coarsest
 * resolution from the timer service. It sweeps the preset values to find the one with the lowest
 * Sleep(1) delay plus jitter. It holds or releases a chosen value, and it runs a fixed-count
 * Sleep(1) precision test whose "Before" recording is kept in history for a later "After"
 * comparison. The sweep and the hold flows share TimerHold: the sweep switches the hold off and
 * restores its earlier level when it ends, and every hold change funnels into OnHoldChanged.
 * OnHoldChanged keeps the preset list, its recommended and held marks, the selection and the
 * status in step. The busy flags IsMeasuring, IsRunning and IsApplying feed the commands'
 * CanExecute checks.
 */
using System.Collections.ObjectModel;
using GarteVia.Core.Localization;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Timing;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Upgrade;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

public sealed partial class TimerToolsViewModel : ObservableObject, IUsesTweaks
{
    private readonly ITimerResolution _timer;
    private readonly ISleepProbe _probe;
    private readonly TimerHold _hold;
    private readonly TimerHistoryStore _history;
    private readonly TimeProvider _time;
    /// <summary>
    /// Cancels the precision test; it exists only while RunCoreAsync runs.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Cancels the preset sweep; it exists only while MeasureAsync runs.
    /// </summary>
    private CancellationTokenSource? _measureCts;
    /// <summary>
    /// Latest completed precision test, read by SaveAsBefore.
    /// </summary>
    private TimerTestResult? _last;
    /// <summary>
    /// Sweep counter; progress callbacks compare their captured run against it and drop reports
    /// from an earlier sweep.
    /// </summary>
    private int _measureRun;
    /// <summary>
    /// Recommendation used while the hold remembers none.
    /// </summary>
    public const double DefaultRecommendedMs = 0.507;

    private readonly LowestInputDelayViewModel? _mode;
    public LowestInputDelayViewModel? Mode
    {
        get => _mode;
        init
        {
            _mode = value;
            if (value is not null)
            {
                // CanApply reads Lock.IsLocked, so a lock change has to re-evaluate Apply.
                value.Lock.Changed += (_, _) => ApplyCommand.NotifyCanExecuteChanged();
                value.PropertyChanged += (_, e) =>
                {
                    // Only the global and startup states feed the options, so other property
                    // changes are ignored.
                    if (e.PropertyName is nameof(LowestInputDelayViewModel.GlobalState)
                                       or nameof(LowestInputDelayViewModel.StartupState))
                    {
                        RefreshOptions();
                    }
                };
            }
            // An init accessor runs after the constructor, whose OnHoldChanged saw no Mode, so the
            // options are re-read here even when the value is null.
            RefreshOptions();
        }
    }

    public IEnumerable<TweakId> TweaksUsed => Mode?.TweaksUsed ?? Array.Empty<TweakId>();

    public TimerToolsViewModel(ITimerResolution timer, ISleepProbe probe, TimerHold hold,
        TimerHistoryStore history, TimeProvider time, SystemInfo system)
    {
        // The hold is subscribed to and the system info is read inside this constructor.
        ArgumentNullException.ThrowIfNull(hold);
        ArgumentNullException.ThrowIfNull(system);
        _timer = timer;
        _probe = probe;
        _hold = hold;
        _history = history;
        _time = time;
        IsWindows11 = system.Os.IsWin11;

        // One row per test value, filled in when measured.
        SleepRows = [.. TimerAutoTune.Presets.OrderBy(ms => ms).Select(ms => new SleepRowViewModel(ms))];
        // The preset rows are in place before OnHoldChanged runs.
        Presets = [.. TimerAutoTune.Presets.OrderByDescending(ms => ms).Select(ms => new TimerPresetViewModel(ms, Select))];
        // A "Before" recording kept across runs.
        BeforeSamples = _history.LatestBefore()?.Samples.Select(s => (double?)s).ToList() ?? [];
        // The initial call syncs the presets and status with whatever the hold already holds.
        hold.Changed += (_, _) => OnHoldChanged();
        OnHoldChanged();
        // This runs after OnHoldChanged may have selected the held row, so the page opens on the
        // recommended preset even when another value is held.
        Select(Presets.First(p => p.IsRecommended));
        RefreshResolution();
    }

    public string Honesty => Loc.T("For games that don't set the timer themselves; most modern games do, including Fortnite with NVIDIA Reflex. Measure before and after.");

    public string TestNote => Loc.T(
        "Measures timing inside Combo's Tweaks: 500 times Sleep(1), timed with the high-precision clock. It never changes the timer itself.");

    public bool IsWindows11 { get; }

    public PlanLock? Lock => Mode?.Lock;

    [ObservableProperty] public partial string ResolutionText { get; private set; } = string.Empty;
    [ObservableProperty] public partial string CurrentResolution { get; private set; } = "–";
    [ObservableProperty] public partial string MaxResolution { get; private set; } = "–";
    [ObservableProperty] public partial string MinResolution { get; private set; } = "–";

    [RelayCommand]
    private void RefreshResolution()
    {
        // Query may return null; each text then falls back to a dash or a notice.
        var info = _timer.Query();
        ResolutionText = info?.Summary ?? Loc.T("Windows didn't report the timer resolution.");
        CurrentResolution = info is null ? "–" : TimerResolutionInfo.Ms(info.CurrentMs);
        MaxResolution = info is null ? "–" : TimerResolutionInfo.Ms(info.FinestMs);
        MinResolution = info is null ? "–" : TimerResolutionInfo.Ms(info.CoarsestMs);
    }

    /// <summary>Every test value with its measured outcome: timer, delay and range.</summary>
    public ObservableCollection<SleepRowViewModel> SleepRows { get; }

    public string MeasureNote => Loc.T(
        "Tries each value inside Combo's Tweaks only, timing Sleep(1) 300 times (about 3 seconds). Nothing on the PC changes.");

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowSleepTable))]
    [NotifyCanExecuteChangedFor(nameof(MeasureCommand), nameof(StopMeasureCommand),
        nameof(RunCommand), nameof(ApplyCommand))]
    public partial bool IsMeasuring { get; private set; }

    /// <summary>True once a sweep has run; the test table then stays on screen.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowSleepTable))]
    public partial bool HasMeasured { get; private set; }

    /// <summary>True while the test table is on screen: running or finished.</summary>
    public bool ShowSleepTable => IsMeasuring || HasMeasured;

    [ObservableProperty] public partial int MeasureProgress { get; private set; }
    [ObservableProperty] public partial string MeasureStatus { get; private set; } = Loc.T(
        "Press Start test to time Sleep(1) with each preset. The best value gets a green row.");

    /// <summary>
    /// A null Mode counts as not testing.
    /// </summary>
    private bool CanMeasure() => !IsMeasuring && !IsRunning && !IsApplying && Mode?.IsTesting != true;

    [RelayCommand(CanExecute = nameof(CanMeasure))]
    private async Task MeasureAsync()
    {
        // Captured before the sweep switches the hold off, so the finally block can put it back.
        var (restoreLevel, restoreMs) = (_hold.Level, _hold.TunedMs);
        // The closures below capture this number, so reports from an earlier sweep no longer match
        // it.
        int run = ++_measureRun;
        double? restoredRecommendation = null;

        IsMeasuring = true;
        MeasureProgress = 0;
        foreach (var row in SleepRows)
        {
            row.Reset();
        }
        // Later rows are marked as testing by showStep, one step ahead of the results.
        SleepRows[0].IsTesting = true;
        MeasureStatus = Loc.T($"Testing {SleepRows.Count} values (about 3 seconds)…");
        _measureCts = new CancellationTokenSource();

        // Reports are posted, so Math.Max keeps the bar from stepping back, and Math.Max(1, Total)
        // avoids a division by zero. For example, 3 done of 8 gives 37.5, which rounds to 38.
        var progress = new UiProgress<(int Done, int Total)>(p =>
        {
            if (run == _measureRun)
            {
                MeasureProgress = Math.Max(MeasureProgress,
                    (int)Math.Round(100.0 * p.Done / Math.Max(1, p.Total)));
            }
        });
        var showStep = new UiProgress<TuneStep>(step =>
        {
            // A report posted after the sweep ended or from an older run must not overwrite the
            // rows.
            if (run != _measureRun || !IsMeasuring)
            {
                return;
            }
            SleepRows[step.Index].Show(step.Row);
            if (step.Index + 1 < SleepRows.Count)
            {
                SleepRows[step.Index + 1].IsTesting = true;
            }
        });
        try
        {
            // The hold stays off for the whole sweep and is restored in the finally block, whether
            // the sweep finishes, is cancelled or throws.
            _hold.Set(TimerHoldLevel.Off);
            // Each value is timed 300 times. ConfigureAwait(true) resumes on the captured context,
            // so the bindable properties below are set there.
            var result = await TimerAutoTune.RunAsync(_probe, _timer, 300, progress,
                [.. SleepRows.Select(r => r.Ms)], showStep, _measureCts.Token).ConfigureAwait(true);

            // The final pass overwrites the live rows from the result. The match is exact because
            // the requested values were taken from these rows, and a value missing from the result
            // gets null.
            foreach (var row in SleepRows)
            {
                row.Show(result.Rows.FirstOrDefault(r => r.RequestedMs == row.Ms));
                row.IsBest = result.Best?.RequestedMs == row.Ms;
            }
            HasMeasured = true;
            MeasureProgress = 100;
            _hold.RecommendedMs = result.Best?.RequestedMs;
            if (result.Best is { } best)
            {
                MeasureStatus = Loc.T(
                    $"Best on this PC: {TrayHoldCommand.Ms(best.RequestedMs)} ms, the lowest delay plus jitter. It's selected on the right: press Apply to use it.");
                // Remembered so the recommendation is selected after the hold is restored, making
                // it the last selection this method makes.
                restoredRecommendation = best.RequestedMs;
            }
            else
            {
                MeasureStatus = Loc.T("Windows didn't accept any of the values, so there's no recommendation.");
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled sweep clears the rows it didn't reach.
            foreach (var row in SleepRows.Where(r => !r.HasResult))
            {
                row.Reset();
            }
            MeasureStatus = Loc.T("Stopped. Nothing was changed.");
        }
        finally
        {
            IsMeasuring = false;
            _measureCts.Dispose();
            _measureCts = null;
            // A tuned hold is restored with its value. Any other level, or a tuned level without a
            // value, goes back through Set.
            if (restoreLevel == TimerHoldLevel.Tuned && restoreMs is { } restored)
            {
                _hold.SetTuned(restored);
            }
            else
            {
                _hold.Set(restoreLevel);
            }
            if (restoredRecommendation is not null)
            {
                // With no best value, the selection is left as it was.
                Select(restoredRecommendation.Value);
            }
            // The sweep changed the resolution, so the shown values are re-read.
            RefreshResolution();
        }
    }

    /// <summary>Posts progress to the UI thread, so handlers can set bindable state.</summary>
    private sealed class UiProgress<T> : IProgress<T>
    {
        private readonly Action<T> _handler;
        private readonly SynchronizationContext? _context;

        public UiProgress(Action<T> handler)
        {
            _handler = handler;
            _context = SynchronizationContext.Current;
        }

        public void Report(T value)
        {
            if (_context is null)
            {
                _handler(value);
            }
            else
            {
                _context.Post(_ => _handler(value), null);
            }
        }
    }

    /// <summary>
    /// Cancelling makes the sweep end in MeasureAsync's OperationCanceledException branch.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsMeasuring))]
    private void StopMeasure() => _measureCts?.Cancel();

    public ObservableCollection<TimerPresetViewModel> Presets { get; }

    /// <summary>The chosen preset, also named on the Apply button.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ApplyLabel))]
    public partial TimerPresetViewModel? SelectedPreset { get; private set; }

    public string ApplyLabel => SelectedPreset is { } p ? Loc.T($"Apply {p.Label}") : Loc.T("Apply");

    public string SetNote => Loc.T(
        "Asks Windows for a finer timer while Combo's Tweaks is open. The lowest value isn't always best: Measure sleep finds the steadiest one on this PC.");

    public bool ShowGameOptions => IsWindows11 && Mode?.IsAvailable == true;

    [ObservableProperty] public partial bool LetGamesUseIt { get; set; }
    [ObservableProperty] public partial bool KeepAfterRestart { get; set; }

    public string LetGamesUseItLabel => Loc.T(
        "Let games use it too: turn on Global timer resolution requests (Moderate risk, needs a restart, with a backup)");
    public string KeepAfterRestartLabel => Loc.T(
        "Keep holding it after a restart: start Combo's Tweaks minimised to the tray when you sign in");
    [ObservableProperty] public partial bool IsGlobalOn { get; private set; }

    /// <summary>True while a hold is changed or released, so buttons can't be spammed.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ApplyCommand), nameof(ReleaseCommand),
        nameof(MeasureCommand))]
    public partial bool IsApplying { get; private set; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ReleaseCommand))]
    public partial bool CanReleaseNow { get; private set; }

    [ObservableProperty] public partial string HoldStatus { get; private set; } = Loc.T(
        "Off. Combo's Tweaks isn't asking Windows for a finer timer.");

    public string HoldExplanation => IsWindows11
        ? Loc.T("Only Combo's Tweaks holds the finer timer, and only while it's open. On Windows 11 it reaches your games only with Global timer resolution requests on.")
        : Loc.T("Only Combo's Tweaks holds the finer timer, and only while it's open. Since Windows 10 version 2004, that doesn't change your games.");

    public string HoldFacts => Loc.T(
        "Safe · Impact: Situational · Released when you press Release, close the app or Undo everything. Nothing is installed, and it starts Off every time.");

    /// <summary>
    /// Finds the preset for a value, inserting one if needed, and selects it.
    /// </summary>
    public void Select(double ms) => Select(PresetRow(ms));

    /// <summary>
    /// Works like a radio group: only the given row ends up checked.
    /// </summary>
    private void Select(TimerPresetViewModel preset)
    {
        foreach (var row in Presets)
        {
            row.SetChecked(ReferenceEquals(row, preset));
        }
        SelectedPreset = preset;
    }

    /// <summary>
    /// Values within 1e-9 count as equal. A new row keeps the list in descending order. With rows
    /// 1, 0.75 and 0.5, inserting 0.6 counts two larger rows and goes in at index 2.
    /// </summary>
    private TimerPresetViewModel PresetRow(double ms)
    {
        var existing = Presets.FirstOrDefault(p => Math.Abs(p.Ms - ms) < 1e-9);
        if (existing is not null)
        {
            return existing;
        }
        var row = new TimerPresetViewModel(ms, Select);
        int at = Presets.TakeWhile(p => p.Ms > ms).Count();
        Presets.Insert(at, row);
        return row;
    }

    private void OnHoldChanged(bool updateStatus = true)
    {
        // The recommendation is 507 µs or a remembered test result, from the hold alone.
        double recommended = _hold.RecommendedMs ?? DefaultRecommendedMs;
        // An Off hold has no held value, so no row is marked as held.
        double? held = _hold.Level != TimerHoldLevel.Off ? _hold.HeldMs : null;
        // Only values from 0.5 to 1 ms get a row of their own. Values outside that range are
        // marked only if a preset already matches them.
        if (held is >= 0.5 and <= 1)
        {
            PresetRow(held.Value);
        }
        if (recommended is >= 0.5 and <= 1)
        {
            PresetRow(recommended);
        }
        foreach (var row in Presets)
        {
            row.IsRecommended = Math.Abs(row.Ms - recommended) < 1e-9;
            row.IsHeld = held is double h && Math.Abs(row.Ms - h) < 1e-9;
        }
        // The held preset is selected automatically, never mid-apply.
        if (!IsApplying)
        {
            var heldRow = Presets.FirstOrDefault(p => p.IsHeld);
            if (heldRow is not null && !ReferenceEquals(heldRow, SelectedPreset))
            {
                Select(heldRow);
            }
        }
        // Apply and Release pass false because they set HoldStatus from the message their call
        // returns.
        if (!IsApplying && updateStatus)
        {
            HoldStatus = _hold.Level != TimerHoldLevel.Off
                ? Loc.T($"Holding {_hold.HeldText} while Combo's Tweaks is open.")
                : Loc.T("Off. Combo's Tweaks isn't asking Windows for a finer timer.");
        }
        UpdateOptions();
        RefreshResolution();
    }

    /// <summary>
    /// LetGamesUseIt is forced on while global requests are on, but it is never cleared here.
    /// Release stays possible while a hold is on or the startup option is on.
    /// </summary>
    private void UpdateOptions()
    {
        IsGlobalOn = Mode?.IsGlobalOn == true;
        if (IsGlobalOn)
        {
            LetGamesUseIt = true;
        }
        CanReleaseNow = _hold.Level != TimerHoldLevel.Off || Mode?.IsStartupOn == true;
    }

    /// <summary>Re-reads the background switches, as after a restore or an undo.</summary>
    public void RefreshOptions()
    {
        UpdateOptions();
        // UpdateOptions leaves this tick alone, so a hold change doesn't undo a choice that hasn't
        // been applied yet.
        KeepAfterRestart = Mode?.IsStartupOn == true;
    }

    private bool CanApply() => !IsApplying && !IsMeasuring && SelectedPreset is not null && Lock?.IsLocked != true;

    [RelayCommand(CanExecute = nameof(CanApply))]
    private async Task ApplyAsync()
    {
        // CanApply requires a selected preset, so this is non-null when run through the command.
        double ms = SelectedPreset!.Ms;
        IsApplying = true;
        try
        {
            // The mode path, which also sets the game and startup options, is taken only when
            // those options are shown: Windows 11 with the mode available. Otherwise only the
            // local hold changes.
            HoldStatus = Mode is not null && ShowGameOptions
                ? await Mode.ApplyHoldAsync(ms, LetGamesUseIt, KeepAfterRestart).ConfigureAwait(true)
                : _hold.SetTuned(ms);
        }
        finally
        {
            IsApplying = false;
            OnHoldChanged(updateStatus: false);
            // Re-read because the mode call may have changed the startup option.
            KeepAfterRestart = Mode?.IsStartupOn == true;
        }
    }

    private bool CanRelease() => !IsApplying && CanReleaseNow;

    [RelayCommand(CanExecute = nameof(CanRelease))]
    private async Task ReleaseAsync()
    {
        IsApplying = true;
        try
        {
            // Unlike Apply, Release goes through the mode whenever a mode is present.
            HoldStatus = Mode is not null
                ? await Mode.ReleaseHoldAsync().ConfigureAwait(true)
                : _hold.Set(TimerHoldLevel.Off);
        }
        finally
        {
            IsApplying = false;
            OnHoldChanged(updateStatus: false);
            KeepAfterRestart = Mode?.IsStartupOn == true;
        }
    }

    public int SampleCount => 500;

    public string RunLabel => Loc.T($"Run test ({SampleCount} × Sleep(1))");

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RunCommand), nameof(RunAfterCommand),
        nameof(SaveAsBeforeCommand), nameof(CancelCommand), nameof(MeasureCommand))]
    public partial bool IsRunning { get; private set; }
    [ObservableProperty] public partial int ProgressDone { get; private set; }
    [ObservableProperty] public partial string ResultText { get; private set; } = string.Empty;
    [ObservableProperty] public partial string ComparisonText { get; private set; } = string.Empty;
    [ObservableProperty] public partial IReadOnlyList<double?> Samples { get; private set; } = Array.Empty<double?>();

    /// <summary>The "Before" recording kept across runs.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasBefore)), NotifyCanExecuteChangedFor(nameof(RunAfterCommand))]
    public partial IReadOnlyList<double?> BeforeSamples { get; private set; } = Array.Empty<double?>();

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveAsBeforeCommand))]
    public partial bool HasResult { get; private set; }

    public bool HasBefore => BeforeSamples.Count > 0;

    private bool CanRun() => !IsRunning && !IsMeasuring;

    [RelayCommand(CanExecute = nameof(CanRun))]
    private Task RunAsync() => RunCoreAsync(tag: "Test");

    private bool CanRunAfter() => !IsRunning && !IsMeasuring && HasBefore;

    [RelayCommand(CanExecute = nameof(CanRunAfter))]
    private Task RunAfterAsync() => RunCoreAsync(tag: "After");

    /// <summary>
    /// _last is the result that gets saved, and the RunCoreAsync reset of HasResult disables this
    /// during a run.
    /// </summary>
    private bool CanSaveAsBefore() => !IsRunning && HasResult && _last is not null;

    [RelayCommand(CanExecute = nameof(CanSaveAsBefore))]
    private void SaveAsBefore()
    {
        // The copy gets the "Before" tag, and _last keeps its own tag.
        var before = _last! with { Tag = "Before" };
        // Stored in history, which is where the constructor's LatestBefore reads it back.
        _history.Add(before);
        BeforeSamples = [.. before.Samples.Select(s => (double?)s)];
        ComparisonText = Loc.T("Saved as \"Before\" (kept after a restart). Make your change, then run the \"After\" test.");
    }

    [RelayCommand(CanExecute = nameof(IsRunning))]
    private void Cancel() => _cts?.Cancel();

    private async Task RunCoreAsync(string tag)
    {
        // Earlier output is cleared first, so a cancelled run shows no stale samples or
        // comparison.
        IsRunning = true;
        HasResult = false;
        ResultText = string.Empty;
        ComparisonText = string.Empty;
        ProgressDone = 0;
        Samples = Array.Empty<double?>();
        _cts = new CancellationTokenSource();
        try
        {
            // Progress<T> posts to the captured context, so Math.Max keeps the count from stepping
            // back.
            var progress = new Progress<(int Done, double LastMs)>(p =>
            {
                ProgressDone = Math.Max(ProgressDone, p.Done);
            });
            var result = await TimerPrecisionTest.RunAsync(_probe, _timer, _time,
                SampleCount, tag, progress, _cts.Token).ConfigureAwait(true);

            _last = result;
            Samples = [.. result.Samples.Select(s => (double?)s)];
            ResultText = result.ResolutionMs is { } resolution
                ? Loc.T($"{result.Statistics.Summary} · timer {TimerResolutionInfo.Ms(resolution)} during the test")
                : result.Statistics.Summary;
            HasResult = true;
            // A comparison needs a "Before" run, so the "After" tag is the only one to show one.
            if (tag == "After" && _history.LatestBefore() is { } before)
            {
                // Item2 of the comparison is the text shown.
                ComparisonText = TimerComparison.Compare(before, result).Item2;
            }

            // Every completed run is stored, whatever its tag. A cancelled run never reaches this
            // line.
            _history.Add(result);
        }
        catch (OperationCanceledException)
        {
            ResultText = Loc.T("Stopped.");
        }
        finally
        {
            IsRunning = false;
            _cts.Dispose();
            _cts = null;
            // Re-read because the test may have left the resolution changed.
            RefreshResolution();
        }
    }
}
