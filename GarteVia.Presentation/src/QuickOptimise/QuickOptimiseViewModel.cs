using System.Diagnostics;
using System.Globalization;
using GarteVia.Core.Actions;
using GarteVia.Core.Engine;
using GarteVia.Core.Localization;
using GarteVia.Core.Profiles;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Cards;
using GarteVia.Presentation.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.QuickOptimise;

/// <summary>
/// A sheet that opens over any page and picks safe tweaks for the PC it's
/// running on. The picks come from <c>QuickOptimisePlanner</c>; this view
/// model shows them as tiles, checks what's already applied, and — on
/// Optimise — applies only what was left checked, through the shared engine.
/// Undo all reverts exactly what was applied, also through the engine.
/// </summary>
public sealed partial class QuickOptimiseViewModel : ObservableObject
{
    /// <summary>
    /// The name of the run this sheet applies under. It does not change with
    /// the language.
    /// </summary>
    private const string RunName = "Quick Optimise";

    private readonly TweakEngine _engine;
    private readonly TweakCardStore _cards;
    private readonly ISystemSnapshot _system;
    private readonly IDriveTools? _drives;

    /// <summary>
    /// Rows and check results belong to one opening of the sheet. Closing the
    /// sheet during a check makes that check's result not-applicable.
    /// </summary>
    private int _generation;

    /// <summary>
    /// Cancels the current opening's background work when the sheet closes, so
    /// a check that is still running stops instead of writing into a dismissed
    /// sheet. Replaced on every opening, so only that opening's work is cancelled.
    /// </summary>
    private CancellationTokenSource? _open;

    public QuickOptimiseViewModel(TweakEngine engine, TweakCardStore cards, ISystemSnapshot system, IDriveTools? drives)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(cards);
        ArgumentNullException.ThrowIfNull(system);
        _engine = engine;
        _cards = cards;
        _system = system;
        _drives = drives;
    }

    public static string Title => Loc.T(RunName);
    public static string Subtitle => Loc.T("Picked for this PC. Untick anything you'd rather keep.");
    public static string BackedUp => Loc.T("All backed up · Undo anytime");
    public static string ResultsLine => Loc.T("Results vary by PC and game.");

    /// <summary>How long each settings check may take.</summary>
    public TimeSpan CheckTimeout { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>The whole checking pass. Past it, what wasn't checked becomes Unknown.</summary>
    public TimeSpan ChecksBudget { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>How long the drives can take to answer.</summary>
    public TimeSpan DrivesTimeout { get; set; } = TimeSpan.FromSeconds(20);

    /// <summary>Where checks, runs and undos are recorded; optional.</summary>
    public QuickOptimiseRecord? Record { get; init; }

    /// <summary>Asked to open another page (the FPS-limiter steps link).</summary>
    public event EventHandler<string>? NavigateRequested;

    /// <summary>Asked to open a page on its Settings tab (a row's settings link).</summary>
    public event EventHandler<string>? SettingsRequested;

    [ObservableProperty]
    public partial string CheckingStatus { get; private set; } = CheckingText;

    public static string CheckingText => Loc.T("Checking this PC…");
    public static string PausedText => Loc.T("Paused while you're gaming — close the game to continue");

    [ObservableProperty]
    public partial bool IsPausedForGame { get; private set; }

    [RelayCommand]
    private void CheckNow() => _cards.Pause?.CheckAnyway();

    [ObservableProperty]
    public partial bool IsOpen { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChecking), nameof(IsReview), nameof(IsRunning), nameof(IsDone), nameof(CanClose))]
    public partial QuickOptimiseStage Stage { get; private set; } = QuickOptimiseStage.Checking;

    public bool IsChecking => Stage == QuickOptimiseStage.Checking;
    public bool IsReview => Stage == QuickOptimiseStage.Review;
    public bool IsRunning => Stage == QuickOptimiseStage.Running;
    public bool IsDone => Stage == QuickOptimiseStage.Done;

    /// <summary>Closing is refused while a run is writing, and only then.</summary>
    public bool CanClose => Stage != QuickOptimiseStage.Running;

    [ObservableProperty]
    public partial IReadOnlyList<QuickPcFact> Pc { get; private set; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPcNote))]
    public partial string PcNote { get; private set; } = string.Empty;

    public bool HasPcNote => PcNote.Length > 0;

    [ObservableProperty]
    public partial IReadOnlyList<QuickGroupView> Left { get; private set; } = [];

    [ObservableProperty]
    public partial IReadOnlyList<QuickGroupView> Right { get; private set; } = [];

    private List<QuickPickRow> _rows = [];
    public IReadOnlyList<QuickPickRow> Rows => _rows;

    [ObservableProperty]
    public partial string ChangesText { get; private set; } = string.Empty;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(OptimiseCommand))]
    public partial bool CanOptimise { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMessage))]
    public partial string Message { get; private set; } = string.Empty;

    public bool HasMessage => Message.Length > 0;

    [ObservableProperty]
    public partial string RunningTitle { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial string RunningStep { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial double RunningPercent { get; private set; }

    [ObservableProperty]
    public partial string DoneTitle { get; private set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDoneNote))]
    public partial string DoneNote { get; private set; } = string.Empty;

    public bool HasDoneNote => DoneNote.Length > 0;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(UndoAllCommand))]
    public partial bool CanUndo { get; private set; }

    private IReadOnlyList<TweakId> _changed = [];
    private HashSet<string> _manualDone = new(StringComparer.Ordinal);

    /// <summary>Opens the sheet and checks this PC once.</summary>
    public async Task OpenAsync()
    {
        // A second open while the sheet is showing does nothing, so a running check is never
        // restarted or duplicated.
        if (IsOpen)
        {
            return;
        }
        // Each opening takes a new generation number; results from an older opening are dropped
        // once they compare unequal to it.
        int generation = ++_generation;
        // A fresh source per opening, so Close cancels only this opening's work and an earlier
        // cancel does not carry over.
        _open = new CancellationTokenSource();
        CancellationToken ct = _open.Token;
        Message = string.Empty;
        DoneNote = string.Empty;
        CanUndo = false;
        // Clearing this keeps Undo all from reverting changes made in an earlier opening.
        _changed = [];
        CheckingStatus = CheckingText;
        IsPausedForGame = false;
        Stage = QuickOptimiseStage.Checking;
        IsOpen = true;

        // "Your PC" shows at once, before any check runs; the picks wait for
        // the checks. If this faults, the checks below still run and fill this in.
        try
        {
            // Passing no drives and no states gives the PC facts alone; counts false keeps the
            // rows empty until the checks finish.
            Show(Picks(drives: null, states: null), counts: false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            PerformanceLog.Write($"Quick Optimise: your PC couldn't be shown ({ex.GetType().Name}: {ex.Message}).");
            // The checks below still run and decide what shows.
        }

        IReadOnlyList<DriveFact>? drives = null;
        bool drivesUnknown = false;
        QuickOptimisePlan? draft = null;
        var states = new Dictionary<TweakId, QuickTweakState>();
        try
        {
            // While a game is running, the checks wait until it is closed.
            await WaitWhileGamingAsync(ct);

            // The drives are read first: the hard-drive pick depends on them.
            (drives, drivesUnknown) = await ReadDrivesAsync(ct);
            // Cleared before the draft is planned, so manual settings found done in an earlier
            // opening do not hide picks now.
            _manualDone = new HashSet<string>(StringComparer.Ordinal);
            draft = Picks(drives, states: null, drivesUnknown: drivesUnknown);

            // Checks run one at a time, each with its own timeout, so a setting
            // that is slow to read cannot hide the others.
            await CheckEachAsync(draft, states, ct);

            // Manual settings are checked on their own: whether each is already done.
            _manualDone = await CheckManualAsync(draft, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only a cancel from Close lands here, and the sheet is already closed, so nothing is
            // shown or recorded.
            return;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            PerformanceLog.Write($"Quick Optimise: the checks stopped ({ex.GetType().Name}: {ex.Message}); what wasn't checked shows as Unknown.");
            // What was checked before the failure stays; the rest shows as Unknown.
        }

        // The sheet may have been closed or reopened while this checked.
        if (generation != _generation || !IsOpen)
        {
            // Nothing is written into a sheet the user has already left or reopened; the newer
            // opening fills it in.
            return;
        }

        try
        {
            // A check that never answered shows as Unknown.
            foreach (TweakId id in draft?.AllChanges ?? [])
            {
                // TryAdd keeps every state a check did return and only fills the gaps, so a
                // partial pass still shows its real answers.
                states.TryAdd(id, QuickTweakState.Unknown);
            }

            // The check's result is recorded for the summary.
            if (draft is not null)
            {
                RecordCheck(draft, drives, states);
            }
            // When even the draft failed, no states are passed and the drives count as unknown, so
            // nothing is shown as already done.
            Show(Picks(drives, draft is null ? null : states, drivesUnknown: drivesUnknown || draft is null), counts: true);
            if (draft is null)
            {
                // The PC could not be checked, so every switch starts off.
                foreach (QuickPickRow row in _rows.Where(r => r.HasSwitch))
                {
                    // With nothing known about the PC, no change is ticked by default; the user
                    // has to opt in per row.
                    row.IsOn = false;
                }
                Message = Loc.T("This PC couldn't be checked, so nothing is ticked. Details are in the log.");
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            PerformanceLog.Write($"Quick Optimise: the picks couldn't be shown ({ex.GetType().Name}: {ex.Message}).");
            // All three are cleared together so Rows, the tiles and the change count always
            // describe the same set of picks.
            _rows = [];
            Left = [];
            Right = [];
            Message = Loc.T("Quick Optimise couldn't check this PC. Nothing was changed. Details are in the log.");
        }
        // Review is reached on every path that did not return early, so the sheet never stays
        // stuck on Checking.
        Stage = QuickOptimiseStage.Review;
    }

    private void RecordCheck(
        QuickOptimisePlan draft,
        IReadOnlyList<DriveFact>? drives,
        Dictionary<TweakId, QuickTweakState> states)
    {
        QuickOptimiseRecord? record = Record;
        if (record is null)
        {
            return;
        }
        // What the last run applied, can be undone, and this check finds
        // suggested again feeds the summary too.
        IEnumerable<TweakId> off = QuickOptimiseHistory.Ids(record.Current?.Applied ?? Enumerable.Empty<string>())
            .Where(id => _cards.Find(id) is { HasUndo: true }
                && states.TryGetValue(id, out QuickTweakState state)
                && state == QuickTweakState.WouldChange);
        record.RecordCheck(draft.AllChanges, drives, off);
    }

    private async Task CheckEachAsync(
        QuickOptimisePlan draft,
        Dictionary<TweakId, QuickTweakState> states,
        CancellationToken ct)
    {
        // The budget spends check time only, not the time spent waiting for a
        // game to close, which is the user's and cannot be shortened.
        TimeSpan spent = TimeSpan.Zero;
        // Holds the ids shown as Unknown, for the single summary log line written after the loop.
        var unknown = new List<string>();
        foreach (TweakId id in draft.AllChanges)
        {
            // Checked before each setting, so a game started mid-pass pauses the rest; the wait
            // does not count against the budget.
            await WaitWhileGamingAsync(ct);

            // Past the budget, stop spending the app's time on the rest: what
            // is left shows as Unknown.
            if (spent >= ChecksBudget)
            {
                states[id] = QuickTweakState.Unknown;
                unknown.Add(id.Value);
                continue;
            }
            // Only a tweak with a chosen option carries a value; the rest are planned with their
            // default.
            string? value = draft.AllOptions?.GetValueOrDefault(id);
            var one = new ApplyRequest([id], "quick-optimise", value is null
                ? null
                : new Dictionary<TweakId, string> { [id] = value });
            // Timed per check so that the budget adds up check time and leaves out the pauses for
            // a game.
            long begin = Stopwatch.GetTimestamp();
            try
            {
                // Named so a shutdown that catches it says what it was doing.
                ChangePlan plan = await Background.RunAsync(
                    $"Quick Optimise: checking {id}",
                    c => _engine.PlanApplyAsync(one, c), CheckTimeout, ct);
                foreach (KeyValuePair<TweakId, QuickTweakState> item in QuickOptimisePlanner.StatesFrom(plan))
                {
                    // One plan can report states for more than the tweak asked about; every
                    // reported state is kept.
                    states[item.Key] = item.Value;
                }
                // A plan that says nothing about the asked tweak still leaves it Unknown rather
                // than missing.
                states.TryAdd(id, QuickTweakState.Unknown);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException && !(ex is OperationCanceledException && ct.IsCancellationRequested))
            {
                // One tick's question is not another's; the one that finished keeps its answer.
                states[id] = QuickTweakState.Unknown;
                unknown.Add(id.Value);
                PerformanceLog.Write(ex is TimeoutException
                    ? $"Quick Optimise: {id} didn't answer in {PerformanceLog.Time(CheckTimeout)}: shown as Unknown."
                    : $"Quick Optimise: {id} couldn't be checked ({ex.GetType().Name}: {ex.Message}): shown as Unknown.");
            }
            spent += Stopwatch.GetElapsedTime(begin);
        }
        // One line says how long the checks took and which ones are Unknown.
        PerformanceLog.Write(string.Create(CultureInfo.InvariantCulture, $"Quick Optimise: checked {draft.AllChanges.Count} setting(s) in {PerformanceLog.Time(spent)}{(unknown.Count > 0 ? "; Unknown: " + string.Join(", ", unknown) : string.Empty)}."));
    }

    private async Task<HashSet<string>> CheckManualAsync(QuickOptimisePlan draft, CancellationToken ct)
    {
        var done = new HashSet<string>(StringComparer.Ordinal);
        foreach (ManualSetting manual in draft.Picks.Select(p => p.Manual).OfType<ManualSetting>())
        {
            try
            {
                // Each manual check has the same per-check timeout, so one slow answer cannot
                // stall the sheet.
                if (await Background.RunAsync(
                    $"Quick Optimise: checking {manual.Name}",
                    () => _engine.IsManualDone(manual), CheckTimeout, ct))
                {
                    done.Add(manual.Key);
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException && !(ex is OperationCanceledException && ct.IsCancellationRequested))
            {
                PerformanceLog.Write($"Quick Optimise: {manual.Name} couldn't be checked ({ex.GetType().Name}: {ex.Message}).");
                // Counted as not done.
            }
        }
        return done;
    }

    /// <summary>
    /// Waits while a game is running. Waiting is not a failure: the checks run
    /// once the game is closed, so the picks appear with their real states.
    /// </summary>
    private async Task WaitWhileGamingAsync(CancellationToken ct)
    {
        BackgroundPause? pause = _cards.Pause;
        // With no pause service, or no game running, the checks go ahead at once.
        if (pause is null || !pause.IsPaused)
        {
            return;
        }
        CheckingStatus = PausedText;
        IsPausedForGame = true;
        PerformanceLog.Write($"Quick Optimise: waiting for {pause.Game ?? "the game"} to close.");
        try
        {
            // The finally puts the status back even if Close cancels the wait, so a reopened sheet
            // does not show the paused text.
            await pause.WhenResumedAsync(ct);
        }
        finally
        {
            CheckingStatus = CheckingText;
            IsPausedForGame = false;
        }
    }

    /// <summary>Closes the sheet. Closing while a run is writing is refused, which keeps Undo all true.</summary>
    [RelayCommand(CanExecute = nameof(CanClose))]
    private void Close()
    {
        // Also checked here because the command can be run directly, and a run mid-write must
        // finish so that Undo all reflects what was written.
        if (!CanClose)
        {
            return;
        }
        IsOpen = false;
        // The generation is bumped as well as cancelling, because a step that ignores the token
        // still returns and must find its result stale.
        _generation++; // a check still running outside a cancellable step finds its result not-applicable
        _open?.Cancel();
    }

    partial void OnStageChanged(QuickOptimiseStage value)
    {
        CloseCommand.NotifyCanExecuteChanged();
        // CanOptimise depends on the stage, so the count is worked out again on every stage
        // change.
        UpdateCount();
    }

    [RelayCommand(CanExecute = nameof(CanOptimise))]
    private async Task OptimiseAsync()
    {
        List<QuickPick> picks = _rows.Where(r => r.HasSwitch && r.IsOn).Select(r => r.Pick).ToList();
        // A second click while a run starts, or a click with nothing ticked, does nothing.
        if (picks.Count == 0 || Stage != QuickOptimiseStage.Review)
        {
            return;
        }
        // The request is built from ticked rows only, so an unticked pick is never sent to the
        // engine.
        ApplyRequest request = QuickOptimisePlan.Request(picks);
        Message = string.Empty;
        StartRunning(Loc.T("Optimising your PC…"));
        EngineRunResult? result;
        try
        {
            // The run goes through the shared card store, which returns null when another change
            // already holds it.
            result = await _cards.RunShownPlanAsync(
                RunName,
                ct => _engine.PlanApplyAsync(request, ct),
                new ExecuteOptions(false, true),
                ProgressReporter());
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            PerformanceLog.Write($"Quick Optimise: Optimise stopped ({ex.GetType().Name}: {ex.Message}).");
            Message = Loc.T("Something went wrong, so Optimise stopped. Anything it changed is in Backups & Fixes, where you can undo it.");
            Stage = QuickOptimiseStage.Review;
            UpdateCount();
            return;
        }

        string? notRun = result is null
            ? Loc.T("Another change is running. Try again when it has finished.")
            : NotRun(result);
        if (result is null || notRun is not null)
        {
            Message = notRun ?? string.Empty;
            Stage = QuickOptimiseStage.Review;
            UpdateCount();
            return;
        }

        // The report has one outcome per requested tweak; the count of what
        // was done comes from those, and what is left has to be said too.
        var requested = request.Tweaks.Select(t => t.Value).ToHashSet(StringComparer.Ordinal);
        // Only outcomes for tweaks this sheet asked for are counted, even if the report holds
        // others.
        List<TweakOutcome> mine = result.Outcomes.Where(o => requested.Contains(o.Id)).ToList();
        List<TweakOutcome> done = mine.Where(o => o.Kind == OutcomeKind.Applied).ToList();
        // The Done count includes settings already set, while only those actually Changed go into
        // Undo all; with 3 changed and 2 already set the title says 5 changes and Undo all reverts
        // 3.
        int count = mine.Count(o => o.Kind is OutcomeKind.Applied or OutcomeKind.AlreadyInState);
        // Ids that do not parse are dropped, so Undo all is sent only tweak ids the engine can
        // take.
        _changed = done.Select(o => TweakId.TryParse(o.Id, out TweakId id) ? (TweakId?)id : null).OfType<TweakId>().ToList();
        var notes = new List<string>();
        int restart = done.Count(o => TweakId.TryParse(o.Id, out TweakId id) && _engine.Find(id)?.Restart is RestartKind.Restart or RestartKind.SignOut);
        if (restart > 0)
        {
            // When every counted change needs a restart the note says so for all of them;
            // otherwise it gives how many, using the plural form for the count.
            notes.Add(restart == count
                ? Loc.T("They take effect after you restart Windows.")
                : Loc.T(restart, $"{restart} of them takes effect after you restart Windows.", $"{restart} of them take effect after you restart Windows."));
        }
        List<TweakOutcome> skipped = mine.Where(o => o.Kind is OutcomeKind.Failed or OutcomeKind.Skipped or OutcomeKind.RolledBack or OutcomeKind.NeedsAttention).ToList();
        if (skipped.Count > 0)
        {
            string names = string.Join(", ", skipped.Select(p => Loc.T(p.Name)));
            notes.Add(Loc.T($"Not changed: {names}."));
        }
        if (result.Status is EngineRunStatus.Cancelled or EngineRunStatus.BackupFailed)
        {
            notes.Add(result.Status == EngineRunStatus.BackupFailed
                ? Loc.T("It stopped early: the backup couldn't be saved, so the rest wasn't started.")
                : Loc.T("It stopped when it was cancelled."));
        }
        // Only the first warning is shown, to keep the note to one line.
        notes.AddRange(result.Warnings.Take(1));
        Record?.RecordRun(_changed, []);
        DoneTitle = Loc.T(count, $"Done: {count} change", $"Done: {count} changes");
        DoneNote = string.Join(" ", notes);
        CanUndo = _changed.Count > 0;
        Stage = QuickOptimiseStage.Done;
    }

    /// <summary>What to tell the user when a run changed nothing; null when it changed something or there is nothing to say.</summary>
    private static string? NotRun(EngineRunResult result)
    {
        // Any Changed outcome means the run did something, and the done screen reports it whatever
        // the status.
        if (result.Outcomes.Any(o => o.Kind == OutcomeKind.Applied))
        {
            return null;
        }
        return result.Status switch
        {
            EngineRunStatus.Cancelled => Loc.T("Nothing was changed."),
            EngineRunStatus.NothingToDo => Loc.T("Nothing to change: it's all set already."),
            > EngineRunStatus.Cancelled and <= EngineRunStatus.BackupFailed => result.Warnings.FirstOrDefault() is { } first
                ? Loc.T($"Nothing was changed: {first}")
                : Loc.T("Nothing was changed: this can't be done right now."),
            _ => null,
        };
    }

    /// <summary>
    /// Reverts the tweaks this sheet changed, and nothing else.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUndo))]
    private async Task UndoAllAsync()
    {
        // Undo all only acts from the done screen and only on what this opening changed.
        if (_changed.Count == 0 || Stage != QuickOptimiseStage.Done)
        {
            return;
        }
        // Copied so the request does not see _changed being replaced once the revert returns.
        var ids = _changed.ToList();
        StartRunning(Loc.T("Undoing the changes…"));
        EngineRunResult? result;
        try
        {
            string source = Title;
            result = await _cards.RunShownPlanAsync(
                "Undo Quick Optimise",
                ct => _engine.PlanRevertAsync(RevertRequest.ForTweaks(ids, source), ct),
                ExecuteOptions.Default,
                ProgressReporter());
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            PerformanceLog.Write($"Quick Optimise: Undo all stopped ({ex.GetType().Name}: {ex.Message}).");
            DoneNote = Loc.T("Something went wrong, so Undo all stopped. Backups & Fixes can undo the rest.");
            Stage = QuickOptimiseStage.Done;
            return;
        }
        // Set before the result checks so the running screen always ends, even when the result is
        // then ignored.
        Stage = QuickOptimiseStage.Done;
        if (result is null || result.Status == EngineRunStatus.Cancelled || NotRun(result) is not null)
        {
            return;
        }
        var undone = result.Outcomes.Where(o => o.Kind == OutcomeKind.Reverted).Select(o => o.Id).ToHashSet(StringComparer.Ordinal);
        Record?.RecordUndo(_changed.Where(id => undone.Contains(id.Value)));
        // Only reverted ids leave the list, so a second Undo all tries just the ones still left.
        _changed = _changed.Where(id => !undone.Contains(id.Value)).ToList();
        DoneTitle = Loc.T(undone.Count, $"Undone: {undone.Count} change", $"Undone: {undone.Count} changes");
        // This relies on the order of outcome values: Failed, plus everything after Reverted and
        // before NeedsAttention, counts as not undone.
        List<TweakOutcome> left = result.Outcomes.Where(o => o.Kind is OutcomeKind.Failed or (> OutcomeKind.Reverted and < OutcomeKind.NeedsAttention)).ToList();
        string names = string.Join(", ", left.Select(k => Loc.T(k.Name)));
        DoneNote = left.Count > 0 ? Loc.T($"Not undone: {names}.") : string.Empty;
        CanUndo = _changed.Count > 0;
    }

    /// <summary>The settings link on a row that has one; opens that page on its Settings tab.</summary>
    [RelayCommand]
    private void OpenSettings(QuickPickRow? row)
    {
        // The link is only followed for a row that shows a settings link and whose manual setting
        // has one.
        if (row?.HasSettings == true && row.Pick.Manual?.Link is { } link)
        {
            SettingsRequested?.Invoke(this, link);
        }
    }

    /// <summary>The FPS-limiter row's steps link; opens the FPS limiter page.</summary>
    [RelayCommand]
    private void OpenSteps()
    {
        // The sheet closes before navigating; while a run is writing, Close refuses and only the
        // navigation happens.
        Close();
        NavigateRequested?.Invoke(this, "fps-limiter");
    }
}
