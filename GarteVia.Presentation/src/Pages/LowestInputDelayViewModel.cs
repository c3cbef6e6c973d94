using System.Collections.ObjectModel;
using GarteVia.Core;
using GarteVia.Core.Engine;
using GarteVia.Core.Licensing;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Timing;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Presentation.Cards;
using GarteVia.Presentation.Upgrade;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// The lowest input delay page: one page that ties together Global timer resolution
/// requests, the Sleep(1) test, the held value, and (optionally) a tray copy that holds
/// it after Windows restarts. Everything is reversible from here or from Backups & Fixes.
/// </summary>
public sealed partial class LowestInputDelayViewModel : ObservableObject, IUsesTweaks
{
    /// <summary>Profile id shown in apply/revert history.</summary>
    public const string ProfileId = "lowest-input-delay";

    /// <summary>Profile id shown in set/revert history.</summary>
    public const string SetPlanId = "set-timer-resolution";

    private static readonly TweakId GlobalId = InputTweaks.GlobalTimerRequests.Id;
    private static readonly TweakId StartupId = TimerTweaks.TimerHoldAtStartup.Id;

    /// <summary>The local card store that owns the detection/revert flows.</summary>
    private readonly TweakCardStore _cards;

    /// <summary>The engine the hold-only and off commands plan through.</summary>
    private readonly TweakEngine _engine;

    /// <summary>The timer this window holds.</summary>
    private readonly TimerHold _hold;

    /// <summary>The active timer provider (OS, or an optional change).</summary>
    private readonly ITimerResolution _timer;

    /// <summary>The Sleep(1) probe.</summary>
    private readonly ISleepProbe _probe;

    /// <summary>Controls the background tray copy, if any.</summary>
    private readonly ITrayHoldControl? _tray;

    /// <summary>Where to resolve Combo's Tweaks' own executable path (for the startup task).</summary>
    private readonly Func<string> _exePath;

    /// <summary>Cancels the running test.</summary>
    private CancellationTokenSource? _cts;

    /// <summary>Creates the page over the local card store, the engine, the hold, and the probe.</summary>
    public LowestInputDelayViewModel(TweakCardStore cards, TweakEngine engine, TimerHold hold,
        ITimerResolution timer, ISleepProbe probe, SystemInfo system, Func<string> exePath,
        ITrayHoldControl? tray = null)
    {
        ArgumentNullException.ThrowIfNull(cards);
        ArgumentNullException.ThrowIfNull(hold);
        ArgumentNullException.ThrowIfNull(system);
        _cards = cards;
        _engine = engine;
        _hold = hold;
        _timer = timer;
        _probe = probe;
        _exePath = exePath;
        _tray = tray;

        // Only Windows 11 offers the switch.
        IsAvailable = system.Os.IsWin11;
        Lock = new PlanLock(cards, PlanFeature.TimerTools,
            Loc.T("Measure sleep and the Timer Precision Test are free, and turning everything off always works."));
        // When the lock changes, TurnOnCommand's enabled state is re-evaluated. The off command is
        // not tied to the lock, so turning things off keeps working when the feature is locked.
        Lock.Changed += (_, _) => TurnOnCommand.NotifyCanExecuteChanged();

        // The state lines are refreshed whenever the cards or the hold change, and once at
        // construction, so they match what is present on this PC when the page opens.
        cards.Refreshed += (_, _) => UpdateState();
        hold.Changed += (_, _) => UpdateState();
        UpdateState();
    }

    /// <summary>The tweaks this page uses.</summary>
    public IEnumerable<TweakId> TweaksUsed => [GlobalId, StartupId];

    /// <summary>Whether this PC can use the switch (Windows 11).</summary>
    public bool IsAvailable { get; }

    /// <summary>Gates every real change on this page (measuring and turning off stay free).</summary>
    public PlanLock Lock { get; }

    /// <summary>Why the page is not offered on this PC.</summary>
    public string UnavailableText => Loc.T("Not available on Windows 10: since version 2004 a timer request affects only the program that makes it, and your games already set the timer they need.");

    /// <summary>The honesty line shown under the switch.</summary>
    public string Honesty => Loc.T("For games that don't set the timer themselves; gains vary by game. In games with NVIDIA Reflex, Reflex On + Boost matters more.");

    /// <summary>The plain-language line shown before the switch.</summary>
    public string WhyGlobal => Loc.T("Why Global timer resolution requests: on Windows 11 a timer request only speeds up the program that makes it, so without this switch timer tools do nothing for games.");

    /// <summary>The test results; the best row is marked.</summary>
    public ObservableCollection<TuneRowView> Results { get; } = new();

    /// <summary>Whether there are results to show.</summary>
    public bool HasResults => Results.Count > 0;

    /// <summary>The lines of the what's-changed list.</summary>
    public IReadOnlyList<string> Steps =>
    [
        Loc.T("Tests 0.500, 0.504, 0.507 and 0.510 ms (about 2 seconds) and picks the steadiest. The test changes nothing on the PC."),
        Loc.T("Turns on Global timer resolution requests (Moderate risk, needs a restart), with a backup."),
        Loc.T("Holds the picked value while Combo's Tweaks is open."),
        Loc.T("If ticked, Combo's Tweaks starts in the tray when you sign in to keep holding it (one startup entry for your account, nothing else)."),
    ];

    /// <summary>Whether the hold also starts for you every time you sign in.</summary>
    [ObservableProperty]
    public partial bool StartWithWindows { get; set; }

    /// <summary>The label on the keep-holding-after-restart checkbox.</summary>
    public string StartupLabel => Loc.T("Start Combo's Tweaks minimised to the tray when Windows starts and keep the timer held");

    /// <summary>Whether a test is running.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(TurnOnCommand), nameof(TurnOffCommand), nameof(CancelCommand))]
    public partial bool IsTesting { get; private set; }

    /// <summary>Progress of the running test, 0..100.</summary>
    [ObservableProperty]
    public partial int TestProgress { get; private set; }

    /// <summary>What the result line says (and how the test ended).</summary>
    [ObservableProperty]
    public partial string Status { get; private set; } = string.Empty;

    /// <summary>What Global timer resolution requests currently is, in words.</summary>
    [ObservableProperty]
    public partial string GlobalState { get; private set; } = string.Empty;

    /// <summary>What the hold is doing right now, in words.</summary>
    [ObservableProperty]
    public partial string HoldState { get; private set; } = string.Empty;

    /// <summary>What the startup entry is doing, in words.</summary>
    [ObservableProperty]
    public partial string StartupState { get; private set; } = string.Empty;

    /// <summary>Whether any part of the page is on (enables the off command).</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(TurnOffCommand))]
    public partial bool AnyPartOn { get; private set; }

    /// <summary>The card for a tweak id.</summary>
    private TweakCardViewModel? Card(TweakId id) => _cards.Cards.FirstOrDefault(c => c.Id == id);

    /// <summary>Refreshes the three state lines from the cards and the hold.</summary>
    private void UpdateState()
    {
        TweakCardViewModel? global = Card(GlobalId);
        TweakCardViewModel? startup = Card(StartupId);
        // A missing card means the tweak is not in the store on this PC. Statuses without their
        // own case show Off, or Checking… while detection runs.
        GlobalState = global is null ? Loc.T("Not available")
            : global.StatusKind switch
            {
                TweakStatusKind.AppliedRestartPending => Loc.T("On after you restart Windows"),
                TweakStatusKind.Applied => Loc.T("On"),
                TweakStatusKind.AlreadySetByWindows => Loc.T("On (already set on this PC)"),
                _ => global.IsChecking ? Loc.T("Checking…") : Loc.T("Off"),
            };
        HoldState = _hold.Level != TimerHoldLevel.Off ? Loc.T($"{_hold.HeldText} while {ProductInfo.Name} is open") : Loc.T("Off");
        // The startup line counts as on only when there is an undo. A startup task that this tool
        // did not create shows as Off.
        StartupState = startup?.HasUndo == true ? Loc.T("On (tray at sign-in)") : Loc.T("Off");
        // This enables the off command. It counts the switch and the startup task only when they
        // have an undo, and counts the hold whenever its level is not None.
        AnyPartOn = global?.HasUndo == true || startup?.HasUndo == true || _hold.Level != TimerHoldLevel.Off;
    }

    /// <summary>Whether the test can start now (nothing running, Windows 11, the feature is unlocked).</summary>
    private bool CanTurnOn() => IsAvailable && !IsTesting && !Lock.IsLocked;

    /// <summary>Runs the test, then turns on the switch, the startup copy (if asked) and the hold together.</summary>
    [RelayCommand(CanExecute = nameof(CanTurnOn))]
    private async Task TurnOnAsync()
    {
        (TimerHoldLevel Level, double? Tuned) before = (_hold.Level, _hold.TunedMs);
        string exePath = _exePath();
        // The executable path is checked before the test runs, so a startup entry that can't be
        // added stops here and the roughly two-second test is not wasted.
        if (StartWithWindows && !TrayHoldCommand.IsOwnExe(exePath))
        {
            Status = CantAddStartup;
            return;
        }

        // TuneAsync clears the hold before testing. A null result means the test was stopped or
        // Windows accepted no value.
        TuneRow? best = await TuneAsync();
        if (best is null)
        {
            // Nothing was chosen: put back the hold from before the test.
            RestoreHold(before);
            return;
        }

        List<TweakId> ids = [GlobalId];
        Dictionary<TweakId, string> options = [];
        if (StartWithWindows)
        {
            ids.Add(StartupId);
            // The startup task carries the chosen value and this executable's path, so the tray
            // copy holds the same value after sign-in.
            options[StartupId] = TrayHoldCommand.ToOption(best.RequestedMs, exePath);
        }

        EngineRunResult? ran = await _cards.RunPlanAsync(
            Loc.T("Turning on Timer Resolution mode"),
            ct => _engine.PlanApplyAsync(new ApplyRequest(ids, ProfileId, options), ct));
        // Applied, Reverted and AlreadyInState all count as success. Anything else, including a
        // null result, puts the earlier hold back and reports that nothing changed, so the page
        // ends up as it was before the test.
        if (ran is not { Status: EngineRunStatus.Completed or EngineRunStatus.NothingToDo })
        {
            RestoreHold(before);
            Status = ran?.Status == EngineRunStatus.Cancelled
                ? Loc.T("Cancelled. Nothing was changed.")
                : Loc.T("Not turned on. Nothing was changed.");
            return;
        }

        // The hold is set only after the engine run succeeds. A failed or cancelled apply never
        // leaves a tuned value held.
        string held = _hold.SetTuned(best.RequestedMs);
        // A restart is needed when either the card or the run result says so. The card can report
        // RestartNeeded for a change applied earlier, even when this run's result does not.
        bool restart = Card(GlobalId)?.StatusKind == TweakStatusKind.AppliedRestartPending || ran.RestartNeeded;
        Status = Loc.T($"On. {held}")
            + (restart ? $" {Loc.T("Restart Windows so your games get it: Global timer resolution requests is read when Windows starts.")}" : "")
            + (Card(StartupId)?.HasUndo ?? false ? $" {Loc.T("From your next sign-in, the tray copy keeps holding it.")}" : "");
        UpdateState();
    }

    /// <summary>Runs the short Sleep(1) test, fills the result list, and endorses the best value.</summary>
    private async Task<TuneRow?> TuneAsync()
    {
        IsTesting = true;
        TestProgress = 0;
        Results.Clear();
        OnPropertyChanged(nameof(HasResults));
        Status = Loc.T("Testing 4 timer values (about 2 seconds)…");
        // The test runs with no hold in place, so the probe measures the values being tried and
        // not one already held. This is why TurnOnAsync saves the earlier hold first and puts it
        // back when no value is chosen.
        _hold.Set(TimerHoldLevel.Off);
        _cts = new CancellationTokenSource();
        try
        {
            // Guards the division when the test reports a total of zero. With 3 of 4 done, 100.0 *
            // 3 / 4 rounds to 75.
            Progress<(int Done, int Total)> progress = new(p => TestProgress = (int)Math.Round(100.0 * p.Done / Math.Max(1, p.Total)));
            TuneResult result = await TimerAutoTune.RunAsync(_probe, _timer, 300, progress, _cts.Token);

            // Rows are matched to the best one by reference, so exactly the row object that the
            // tune result returned as Best is marked.
            foreach (TuneRow row in result.Rows)
            {
                Results.Add(new TuneRowView(
                    Requested: TrayHoldCommand.Ms(row.RequestedMs) + " ms",
                    Reported: row.ReportedMs is { } reported ? TimerResolutionInfo.Ms(reported) : "–",
                    Average: $"{row.AverageMs.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)} ms",
                    Jitter: $"{row.JitterMs.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)} ms",
                    Score: row.Score.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
                    IsBest: ReferenceEquals(row, result.Best)));
            }

            OnPropertyChanged(nameof(HasResults));
            if (result.Best is null)
            {
                Status = Loc.T("Windows didn't accept any of the timer values, so nothing was changed.");
                return null;
            }

            // Only a successful result updates the recommended value. A test that is cancelled or
            // accepts no value leaves it as it was.
            _hold.RecommendedMs = result.Best.RequestedMs;
            Status = Loc.T($"Best on this PC: {TrayHoldCommand.Ms(result.Best.RequestedMs)} ms (lowest Sleep(1) delay + jitter).");
            return result.Best;
        }
        catch (OperationCanceledException)
        {
            Status = Loc.T("Stopped. Nothing was changed.");
            return null;
        }
        finally
        {
            IsTesting = false;
            // The source is disposed and cleared on every exit path, so Cancel, which uses
            // null-propagation, does nothing once the test is over.
            _cts.Dispose();
            _cts = null;
        }
    }

    /// <summary>Stops the running test.</summary>
    [RelayCommand(CanExecute = nameof(IsTesting))]
    private void Cancel()
    {
        _cts?.Cancel();
    }

    /// <summary>
    /// Puts back what the hold was before the test ran: the same tuned value when there
    /// was one, the same level otherwise.
    /// </summary>
    private void RestoreHold((TimerHoldLevel Level, double? Tuned) before)
    {
        // A tuned value is restored only when the earlier level was Tuned. Every other level is
        // restored with Set, which keeps no tuned value.
        if (before.Level == TimerHoldLevel.Tuned && before.Tuned is { } ms)
        {
            _hold.SetTuned(ms);
        }
        else
        {
            _hold.Set(before.Level);
        }
    }

    /// <summary>Whether something to undo on this page is on.</summary>
    private bool CanTurnOff() => AnyPartOn && !IsTesting;

    /// <summary>
    /// Stops the hold and the background copy, then reverts whatever Combo's Tweaks did
    /// (switch and startup task) — the two reversions as one restorable step.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanTurnOff))]
    private async Task TurnOffAsync()
    {
        // The hold and the tray copy stop before the reverts run, so they are off even when a
        // revert later fails. The failure message below relies on this.
        _hold.Set(TimerHoldLevel.Off);
        _tray?.Stop();

        List<Func<CancellationToken, Task<ChangePlan>>> plans = [];
        // When both are on, the startup task is reverted before the global switch. Both plans go
        // to RunPlansAsync together, so they run as one restorable step.
        if (Card(StartupId)?.HasUndo ?? false)
        {
            plans.Add(ct => _engine.PlanRevertAsync(RevertRequest.For(StartupId), ct));
        }
        if (Card(GlobalId)?.HasUndo ?? false)
        {
            plans.Add(ct => _engine.PlanRevertAsync(RevertRequest.For(GlobalId), ct));
        }

        if (plans.Count > 0)
        {
            EngineRunResult? ran = await _cards.RunPlansAsync(Loc.T("Turning off Timer Resolution mode"), plans);
            if (ran is not { Status: EngineRunStatus.Completed or EngineRunStatus.NothingToDo })
            {
                Status = Loc.T("The timer hold is off, but not everything could be undone. See the message, or use Backups & Fixes.");
                UpdateState();
                return;
            }
        }

        // The restart hint is shown only when this call reverted something and the switch now
        // reads NotApplied. When nothing needed reverting, the plain message is used.
        Status = Card(GlobalId)?.StatusKind == TweakStatusKind.NotApplied && plans.Count > 0
            ? Loc.T("Off. Everything is back as it was; restart Windows to finish (Global timer resolution requests is read at start).")
            : Loc.T("Off. Everything is back as it was.");
        UpdateState();
    }

    /// <summary>The reason Combo's Tweaks won't add a startup entry from where it runs now.</summary>
    private static string CantAddStartup => Loc.T("Combo's Tweaks can't add the startup entry from where it's running now; it needs a normal folder such as C:\\Tools. Untick it or move the file, then try again.");

    /// <summary>Whether Global timer resolution requests is on (or already was on this PC).</summary>
    public bool IsGlobalOn => Card(GlobalId) is { } c && (c.HasUndo || c.StatusKind == TweakStatusKind.AlreadySetByWindows);

    /// <summary>Whether the keep-holding startup copy is on.</summary>
    public bool IsStartupOn => Card(StartupId)?.HasUndo ?? false;

    /// <summary>
    /// Starts holding the given value in this window, optionally turning the switch on and
    /// starting a tray copy that does the same after each sign-in.
    /// </summary>
    public async Task<string> ApplyHoldAsync(double ms, bool letGamesUseIt, bool keepAfterRestart)
    {
        // On Windows 10 both options are forced off, so only the hold in this window changes.
        letGamesUseIt &= IsAvailable;
        keepAfterRestart &= IsAvailable;
        string exePath = _exePath();
        if (keepAfterRestart && !TrayHoldCommand.IsOwnExe(exePath))
        {
            return CantAddStartup;
        }

        List<TweakId> ids = [];
        Dictionary<TweakId, string> options = [];
        // The switch is applied only when it is not already on. An AlreadyInState card counts as
        // on, so it is not planned again.
        if (letGamesUseIt && !IsGlobalOn)
        {
            ids.Add(GlobalId);
        }

        if (keepAfterRestart)
        {
            ids.Add(StartupId);
            options[StartupId] = TrayHoldCommand.ToOption(ms, exePath);
        }

        List<Func<CancellationToken, Task<ChangePlan>>> plans = [];
        if (ids.Count > 0)
        {
            // The apply plan runs under SetPlanId rather than ProfileId, so history lists these
            // entries separately from the ones made by the full turn-on.
            plans.Add(ct => _engine.PlanApplyAsync(new ApplyRequest(ids, SetPlanId, options), ct));
        }
        // Unticking keep-after-restart removes an existing startup entry. The apply and the revert
        // can run in the same step.
        if (!keepAfterRestart && IsStartupOn)
        {
            plans.Add(ct => _engine.PlanRevertAsync(RevertRequest.For(StartupId), ct));
        }

        bool restart = false;
        if (plans.Count > 0)
        {
            EngineRunResult? ran = await _cards.RunPlansAsync(
                Loc.T("Setting the timer resolution"),
                plans);
            if (ran is not { Status: EngineRunStatus.Completed or EngineRunStatus.NothingToDo })
            {
                UpdateState();
                return ran?.Status == EngineRunStatus.Cancelled
                    ? Loc.T("Cancelled. Nothing was changed.")
                    : Loc.T("Not applied. Nothing was changed.");
            }

            restart = ran.RestartNeeded;
        }

        // This is read before Stop, so the message can say the tray copy closed when it was
        // running and no startup entry remains.
        bool hadTray = _tray?.IsRunning == true;
        _tray?.Stop();
        string held = _hold.SetTuned(ms);
        UpdateState();
        // The card's RestartNeeded status adds the restart hint only when this call asked for the
        // switch. A restart that was already pending from an earlier turn-on is not repeated here.
        restart |= Card(GlobalId)?.StatusKind == TweakStatusKind.AppliedRestartPending && ids.Contains(GlobalId);
        return held
            + (restart ? $" {Loc.T("Restart Windows so your games get it: Global timer resolution requests is read when Windows starts.")}" : "")
            + (IsAvailable && !IsGlobalOn ? $" {Loc.T("Your games don't get it until Global timer resolution requests is on.")}" : "")
            + (IsStartupOn ? $" {Loc.T($"From your next sign-in, the tray copy holds {TrayHoldCommand.Ms(ms)} ms.")}" : "")
            + (hadTray && !IsStartupOn ? $" {Loc.T("The tray copy closed.")}" : "");
    }

    /// <summary>Stops the hold here and the tray copy, if any. Turning off the switch itself stays one click away.</summary>
    public async Task<string> ReleaseHoldAsync()
    {
        _hold.Set(TimerHoldLevel.Off);
        _tray?.Stop();
        // Only the startup entry is reverted here. The global switch stays on, and Turn it all off
        // is what reverts it.
        if (IsStartupOn)
        {
            EngineRunResult? ran = await _cards.RunPlansAsync(
                Loc.T("Releasing the timer"),
                [ct => _engine.PlanRevertAsync(RevertRequest.For(StartupId), ct)]);
            if (ran is not { Status: EngineRunStatus.Completed or EngineRunStatus.NothingToDo })
            {
                UpdateState();
                return Loc.T("Released while Combo's Tweaks is open, but the startup entry is still there. See the message, or use Backups & Fixes.");
            }
        }

        UpdateState();
        return Loc.T("Released. Combo's Tweaks isn't asking Windows for a finer timer.")
            + (IsGlobalOn ? " " + Loc.T("Global timer resolution requests stays on (Turn it all off below puts it back).") : string.Empty);
    }
}
