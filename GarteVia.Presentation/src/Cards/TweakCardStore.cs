using System.Diagnostics;
using System.IO;
using GarteVia.Core.Actions;
using GarteVia.Core.Engine;
using GarteVia.Core.Licensing;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Services;
using GarteVia.Presentation.Upgrade;
using Text = GarteVia.Core.Localization.Loc;

namespace GarteVia.Presentation.Cards;

/// <summary>The cards behind the tab, and how they all behave together: the checking is queued (and low priority), one tweak at a time, and a pass is abandoned when the queue changes under it.</summary>
public sealed class TweakCardStore : IPlanSource
{
    /// <summary>A check is reused for a few minutes.</summary>
    public static readonly TimeSpan FreshFor = TimeSpan.FromMinutes(3);

    /// <summary>One check's worth of background time.</summary>
    public static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(90);

    /// <summary>A check that takes at least this long is written to the performance log, so a slow tweak can be spotted.</summary>
    private static readonly TimeSpan SlowCheck = TimeSpan.FromMilliseconds(300);

    /// <summary>Somewhere to marshal card changes onto the UI thread. Captured when the store is made; null where there is no synchronization context.</summary>
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;

    private readonly TweakEngine _engine;
    private readonly ISystemSnapshot _system;
    private readonly IOperationRunner _runner;
    private readonly IFeatureGate _licence;
    private readonly ResultPresenter _results;

    // The checking queue: every access below takes the gate for a few lines at most; passes, waits and event handlers all run after it's released
    // (the wake signals are created with RunContinuationsAsynchronously, so a woken waiter never runs inline inside the code that woke it).
    private readonly Lock _gate = new();
    private readonly List<TweakId> _queue = [];
    private readonly HashSet<TweakId> _urgent = [];
    private readonly HashSet<TweakId> _again = [];
    private readonly Dictionary<TweakId, DateTimeOffset> _checkedAt = [];
    private readonly List<Waiter> _waiters = [];
    private readonly Dictionary<TweakId, TweakCardViewModel> _byId;
    private IReadOnlyList<TweakId> _inView = Array.Empty<TweakId>();
    private string _inViewLabel = "start-up";
    private TweakId? _checking;
    private bool _pumping;
    private long _version;
    private long _lastRefreshed;
    private TaskCompletionSource _wake = NewSignal();

    /// <summary>The background worker the checks run on. Settable only at construction.</summary>
    public LowPriorityWorker Worker { get; init; } = LowPriorityWorker.Shared;

    /// <summary>The clock the "checked recently" cache is timed by. Settable only at construction.</summary>
    public TimeProvider Time { get; init; } = TimeProvider.System;

    public TweakCardStore(
        TweakEngine engine,
        ISystemSnapshot system,
        IOperationRunner runner,
        IFeatureGate licence,
        ResultPresenter results,
        ExtremeTweaksSetting? extreme = null,
        ExperimentalTweaksSetting? experimental = null)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(licence);

        _engine = engine;
        _system = system;
        _runner = runner;
        _licence = licence;
        _results = results;

        // Each card gets its risk from the snapshot as it stands at construction; `Done` updates
        // it later.
        Cards = [.. engine.Tweaks.Select(t => new TweakCardViewModel(
            t, t.EffectiveRisk(system.Current), ToggleAsync))];
        _byId = Cards.ToDictionary(c => c.Id);

        foreach (TweakCardViewModel card in Cards)
        {
            card.DetailsRequested += (_, _) => DetailsRequested?.Invoke(this, card);
            card.ConfigureRequested += (_, _) => ConfigureRequested?.Invoke(this, card);
            card.UpgradeRequested += (_, _) => UpgradeRequested?.Invoke(this, card.Tier);
            card.SettingsRequested += (_, link) => SettingsRequested?.Invoke(this, link);
        }
        UpdateLocks();
        // A plan change relocks the cards before it re-checks them, since `Done` also sets the
        // lock from the current plan.
        if (licence is ILicenceService service)
            service.Changed += (_, _) =>
            {
                UpdateLocks();
                _ = RefreshAsync();
            };

        Extreme = extreme;
        if (extreme != null)
            extreme.Changed += (_, _) => Refreshed?.Invoke(this, EventArgs.Empty);
        Experimental = experimental;
        if (experimental != null)
            experimental.Changed += (_, _) => Refreshed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Every card, in the catalog's order.</summary>
    public IReadOnlyList<TweakCardViewModel> Cards { get; }

    /// <summary>Whether the checks for what isn't shown are skipped.</summary>
    public bool CheckOnlyWhatIsShown { get; init; }

    /// <summary>Pauses the checking while a game runs. Settable only at construction. Every card is told at once as it changes (and at start-up).</summary>
    public BackgroundPause? Pause
    {
        get => _pause;
        init
        {
            _pause = value;
            if (value != null)
            {
                ShowPaused(value.IsPaused);
                // The cards are told on the UI thread.
                value.Changed += (_, _) => OnUi(() => ShowPaused(value.IsPaused));
            }
        }
    }
    private readonly BackgroundPause? _pause;

    private void ShowPaused(bool paused)
    {
        foreach (TweakCardViewModel card in Cards)
            card.IsPausedForGame = paused;
    }

    /// <summary>Runs an action on the UI thread: at once when already there (or when there is none), posted otherwise.</summary>
    private void OnUi(Action action)
    {
        // With no UI context captured, actions run on whatever thread raised the event.
        if (_ui == null || SynchronizationContext.Current == _ui)
        {
            action();
            return;
        }
        _ui.Post(_ => action(), null);
    }

    /// <summary>The tab's apply/undo is blocked while something else is running.</summary>
    public bool IsBusy => _runner.IsBusy;

    /// <summary>Whether the app is showing maximum-risk tweaks; null when none are hidden.</summary>
    public ExtremeTweaksSetting? Extreme { get; }

    /// <summary>Whether the app is showing experimental tweaks; null when none are hidden.</summary>
    public ExperimentalTweaksSetting? Experimental { get; }

    /// <summary>Whether a card is shown: a card riskier than the user has asked for, or experimental when those are off, waits until they ask, and everything retired is hidden. A card that can be undone is always shown.</summary>
    public bool IsShown(TweakCardViewModel card)
    {
        ArgumentNullException.ThrowIfNull(card);
        if (card.HasUndo)
            return true;
        if (RetiredTweaks.IsRetired(card.Tweak))
            return false;
        if (card.EffectiveRisk is Risk.Extreme && Extreme?.IsOn != true)
            return false;
        if (RetiredTweaks.IsExperimental(card.Tweak) && Experimental?.IsOn != true)
            return false;
        return true;
    }

    /// <summary>Whether the Experimental setting hides anything, i.e. whether the experimental notice line belongs on screen at all.</summary>
    public bool ExperimentalHidden => Experimental?.IsOn != true;

    /// <summary>Fired after the cards' statuses change, so the owning page can reorder its lists.</summary>
    public event EventHandler? Refreshed;

    /// <summary>A card asked for its details panel (the UI opens it).</summary>
    public event EventHandler<TweakCardViewModel>? DetailsRequested;

    /// <summary>A card asked for its configuration window.</summary>
    public event EventHandler<TweakCardViewModel>? ConfigureRequested;

    /// <summary>A card, or its page, asked for the upgrade window to open for a tier.</summary>
    public event EventHandler<TweakTier>? UpgradeRequested;

    /// <summary>A card's setting shortcut asked for a Windows settings page ("ms-settings:…").</summary>
    public event EventHandler<string>? SettingsRequested;

    /// <summary>Asks for the upgrade window, for the given tier.</summary>
    public void RequestUpgrade(TweakTier tier) => UpgradeRequested?.Invoke(this, tier);

    /// <summary>The licence the cards are gated by.</summary>
    public IFeatureGate Licence => _licence;

    /// <summary>Fired after the plan changes, so the licence card and the notices can refresh.</summary>
    public event EventHandler? PlanChanged;

    /// <summary>The plan right now.</summary>
    public TweakTier Plan => _licence.Tier;

    /// <summary>Whether a tweak's tier is above the plan right now.</summary>
    public bool IsLocked(TweakTier tier) => tier > Plan;

    private void UpdateLocks()
    {
        TweakTier plan = Plan;
        foreach (TweakCardViewModel card in Cards)
            card.IsLocked = card.Tier > plan;
        PlanChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Finds a card by tweak id.</summary>
    public TweakCardViewModel? Find(TweakId id) => _byId.GetValueOrDefault(id);

    /// <summary>How many of the tab's tweaks are applied right now.</summary>
    public int AppliedCount => Cards.Count(c => c.HasUndo);

    /// <summary>How many of the tab's tweaks already had the state they achieve before anyone applied them.</summary>
    public int AlreadySetCount => Cards.Count(c => c.StatusKind == TweakStatusKind.AlreadySetByWindows);

    /// <summary>True once every card has been checked at least once (badges are meaningful).</summary>
    public bool AllChecked => Cards.All(c => !c.IsChecking);

    /// <summary>True while a checking pass is running or queued.</summary>
    public bool IsRefreshing { get { using var _ = _gate.EnterScope(); return _pumping; } }

    /// <summary>Tells the checking which cards are in view (only when <see cref="CheckOnlyWhatIsShown"/>): queued cards nobody else is waiting for are dropped, earlier view requests are released, and the visible cards are queued.</summary>
    public Task SetInView(IEnumerable<TweakId> ids, string label)
    {
        ArgumentNullException.ThrowIfNull(ids);
        if (!CheckOnlyWhatIsShown)
            return Task.CompletedTask;
        var wanted = ids.Where(_byId.ContainsKey).Distinct().ToList();
        // The new view replaces what earlier views asked for, so their waiters are released.
        List<Waiter> satisfied;
        HashSet<TweakId> stillNeeded;
        using (_gate.EnterScope())
        {
            _inView = wanted;
            _inViewLabel = label;
            satisfied = [.. _waiters.Where(w => w.ForView)];
            _waiters.RemoveAll(w => w.ForView);
            // Cards that non-view waiters still need are kept in the queue, along with the new
            // view's cards and urgent ones.
            stillNeeded = _waiters.SelectMany(w => w.Remaining).ToHashSet();
            // Dropping queued cards bumps the version, so a pass that is already running stops
            // instead of checking cards that are no longer wanted.
            if (_queue.RemoveAll(id => !stillNeeded.Contains(id) && !wanted.Contains(id) && !_urgent.Contains(id)) > 0)
                _version++;
        }
        foreach (Waiter waiter in satisfied)
            waiter.Done.TrySetResult();
        return Request(wanted, recheck: false, urgent: false, forView: true);
    }

    /// <summary>Checks any of the given cards that don't have a fresh status yet, pushing them to the front of the queue. <paramref name="evenWhileGaming"/> makes them urgent, so they're checked even while the checking is paused.</summary>
    public Task EnsureCheckedAsync(IEnumerable<TweakId> ids, bool evenWhileGaming = false)
    {
        ArgumentNullException.ThrowIfNull(ids);
        return Request(ids, recheck: false, urgent: evenWhileGaming, forView: false);
    }

    /// <summary>Re-checks every card (the tab's Refresh button).</summary>
    public Task RefreshAsync(CancellationToken cancellationToken = default)
        => RefreshAsync([], cancellationToken);

    private Task RefreshAsync(IEnumerable<TweakId> alsoCheck, CancellationToken cancellationToken)
    {
        IReadOnlyList<TweakId> ids;
        using (_gate.EnterScope())
        {
            // Clearing the cache inside the gate makes every card stale for requests that come
            // after this refresh.
            _checkedAt.Clear();
            ids = CheckOnlyWhatIsShown
                ? [.. _inView, .. alsoCheck]
                : [.. Cards.Select(c => c.Id)];
        }
        Task pass = Request(ids, recheck: true, urgent: true, forView: false);
        // Cancelling the token only stops the wait. The queued checks still run.
        return cancellationToken.CanBeCanceled ? pass.WaitAsync(cancellationToken) : pass;
    }

    /// <summary>True when this tweak was checked recently enough to keep its status.</summary>
    private bool IsFresh(TweakId id)
        => _checkedAt.TryGetValue(id, out DateTimeOffset at) && Time.GetUtcNow() - at < FreshFor;

    /// <summary>Queues the unchecked (or all, with <paramref name="recheck"/>) cards at the front, and returns a task that completes when all of them have been checked. A card being checked right now is checked again afterwards on a recheck. <paramref name="urgent"/> cards are checked even while paused, and wake a paused pump.</summary>
    private Task Request(IEnumerable<TweakId> ids, bool recheck, bool urgent, bool forView)
    {
        TaskCompletionSource? wakeToSet = null;
        Waiter waiter;
        using (_gate.EnterScope())
        {
            // A recheck ignores the freshness cache, and duplicates are dropped so each card
            // enters the queue and the waiter's set once. Unknown ids are filtered out, so a
            // request naming only unknown or fresh cards completes at once without starting a
            // pump.
            List<TweakId> wanted = [.. ids.Where(id => _byId.ContainsKey(id) && (recheck || !IsFresh(id))).Distinct()];
            if (wanted.Count == 0)
                return Task.CompletedTask;

            // The requested cards are moved to the front in the order given, ahead of anything
            // already queued. For example, queue [C, A] and a request for [A, B] gives [A, B, C]:
            // A moves from index 1 to 0, then B is inserted at 1.
            int at = 0;
            foreach (TweakId id in wanted)
            {
                if (urgent)
                    _urgent.Add(id);
                // The card being checked is never queued again here. A recheck marks it in
                // `_again` so `Done` requeues it after the running check lands; otherwise its
                // current check is what the waiter waits for.
                if (_checking == id)
                {
                    if (recheck)
                        _again.Add(id);
                    continue;
                }
                int existing = _queue.IndexOf(id);
                // An index below `at` means the card was already placed in this request's front
                // block (or already sat there), so it is left where it is.
                if (existing < 0 || existing >= at)
                {
                    if (existing >= 0)
                        _queue.RemoveAt(existing);
                    _queue.Insert(at++, id);
                }
            }
            waiter = new([.. wanted], forView);
            _waiters.Add(waiter);
            // Any change bumps the version, which makes a running pass stop at its next card so
            // the pump can start a new pass from the reordered queue.
            _version++;
            if (urgent)
            {
                // The current wake signal is swapped for a fresh one inside the gate but set
                // outside it. A pump paused on the old signal wakes once, and later waits use the
                // new one.
                wakeToSet = _wake;
                _wake = NewSignal();
            }
            // Only one pump runs at a time; `_pumping` is cleared only by the pump itself, when it
            // finds the queue empty.
            if (!_pumping)
            {
                _pumping = true;
                _ = StartPump();
            }
        }
        wakeToSet?.TrySetResult(); // Set after the gate is released.
        return waiter.Done.Task;
    }

    /// <summary>Starts the checking pass: posted back to the UI thread where there is one, since a card's statuses must change there.</summary>
    private Task StartPump()
    {
        if (_ui == null || SynchronizationContext.Current == _ui)
            return PumpAsync();
        _ui.Post(_ => _ = PumpAsync(), null);
        return Task.CompletedTask;
    }

    private async Task PumpAsync()
    {
        // Without the yield, a pump started on the UI thread would run its first pass
        // synchronously inside `Request`, before the caller has its task.
        await Task.Yield(); // Never run the pass inline inside the request that started it.
        while (true)
        {
            List<TweakId> pass;
            long version;
            Task? wake = null;
            Task? urgentWake = null;
            List<Waiter>? finished = null;
            using (_gate.EnterScope())
            {
                // An empty queue ends the pump and releases every remaining waiter, including
                // those whose cards were dropped by a view change, so no caller waits forever.
                if (_queue.Count == 0)
                {
                    _pumping = false;
                    _urgent.Clear();
                    finished = [.. _waiters];
                    _waiters.Clear();
                    pass = [];
                }
                else if (Pause is { IsPaused: true } pause)
                {
                    // While paused only urgent cards are checked (the queue keeps the rest); with none, wait for the resume or an urgent request.
                    pass = [.. _queue.Where(_urgent.Contains)];
                    // With nothing urgent queued while paused, the pump waits for either the
                    // resume or an urgent request, then re-reads the queue from the top.
                    if (pass.Count == 0)
                    {
                        wake = pause.WhenResumedAsync();
                        urgentWake = _wake.Task;
                    }
                }
                else
                    pass = [.. _queue];
                version = _version;
            }

            if (finished != null)
            {
                try
                {
                    Refreshed?.Invoke(this, EventArgs.Empty);
                }
                finally
                {
                    foreach (Waiter waiter in finished)
                        waiter.Done.TrySetResult();
                }
                return;
            }
            if (wake != null)
            {
                await Task.WhenAny(wake, urgentWake!);
                continue;
            }

            await RunPassAsync(pass, version);
        }
    }

    /// <summary>Checks one pass, top to bottom, on the background worker; each card updates as its result lands, and the pass stops as soon as the queue changes under it (the pump then starts a new one).</summary>
    private async Task RunPassAsync(List<TweakId> pass, long version)
    {
        var started = Stopwatch.GetTimestamp();
        TimeSpan cpu = ProcessorTime();
        string label;
        using (_gate.EnterScope())
        {
            label = _inViewLabel;
        }
        // A riskier tweak's check needs the facts left out at start-up, so they're read first.
        if (!_system.IsComplete && pass.Any(id => _byId[id].Tweak.Risk >= Risk.Moderate))
            await ReadDeferredFactsAsync();
        int checkedCount = 0;
        IAsyncEnumerator<TweakStatusResult>? results = _engine.StateOfStreamAsync(pass).GetAsyncEnumerator();
        try
        {
            foreach (TweakId id in pass)
            {
                using (_gate.EnterScope())
                {
                    // These checks are repeated before every card because the queue, the pause and
                    // the urgent set can all change while the previous card was being checked.
                    if (_version != version || !_queue.Contains(id) || (Pause is { IsPaused: true } && !_urgent.Contains(id)))
                        break; // The queue changed, the card was taken, or a pause holds it: the pump starts a new pass.
                    // The card leaves the queue before it is checked, so a request arriving
                    // meanwhile sees it as `_checking` rather than queued.
                    _queue.Remove(id);
                    _checking = id;
                }

                var took = Stopwatch.GetTimestamp();
                TweakStatusResult? result;
                try
                {
                    IAsyncEnumerator<TweakStatusResult> enumerator = results!;
                    result = await Worker.RunAsync(
                        $"Checking {_byId[id].Tweak.Name}",
                        () => enumerator.MoveNextAsync().AsTask().GetAwaiter().GetResult() ? enumerator.Current : null,
                        CheckTimeout);
                }
                catch (TimeoutException)
                {
                    // A check that never finishes can't hold the queue: the card is told it couldn't be checked, the enumerator is abandoned, and the pass ends.
                    results = null;
                    // Clearing `results` keeps the `finally` block from disposing an enumerator
                    // that may still be running on the worker.
                    Done(id, new(id, TweakStatus.Unknown(Background.TimeoutText(Text.T("Checking this setting"), CheckTimeout))), Stopwatch.GetElapsedTime(took));
                    break;
                }
                // The scan must yield one result per id, in pass order. A missing or mismatched
                // result ends the pass, and the pump starts a new one from the queue.
                if (result == null || result.Id != id)
                {
                    results = null; // The scan ended early or out of step: its tail is abandoned, and the pass ends.
                    Done(id, new(id, TweakStatus.Unknown(Text.T("This setting couldn't be checked."))), Stopwatch.GetElapsedTime(took));
                    break;
                }
                checkedCount++;
                Done(id, result, Stopwatch.GetElapsedTime(took));
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // On any other failure, only the card in flight is marked unknown. The rest stay
            // queued for the next pass.
            results = null;
            TweakId? inFlight;
            using (_gate.EnterScope())
            {
                inFlight = _checking;
            }
            if (inFlight is TweakId id)
                Done(id, new(id, TweakStatus.Unknown(exception.Message)), TimeSpan.Zero);
        }
        finally
        {
            using (_gate.EnterScope())
            {
                // `_checking` is cleared here as well as in `Done`, so that a pass that broke off
                // never leaves a card looking as if it were still being checked.
                _checking = null;
            }
            if (results != null)
                await results.DisposeAsync();
            if (checkedCount > 0)
                PerformanceLog.Write($"Checked {checkedCount} tweak(s) ({label}) in {PerformanceLog.Time(Stopwatch.GetElapsedTime(started))}, {PerformanceLog.Time(ProcessorTime() - cpu)} of processor time in this app.");
        }
    }

    private void Done(TweakId id, TweakStatusResult result, TimeSpan took)
    {
        TweakCardViewModel card = _byId[id];
        // The risk is worked out again for each result, because the deferred facts may have been
        // read since the card was made.
        card.Update(result, card.Tweak.EffectiveRisk(_system.Current));
        card.IsLocked = card.Tier > Plan;
        if (took >= SlowCheck)
            PerformanceLog.Write($"Slow check: {id} took {PerformanceLog.Time(took)}.");

        var resume = new List<Waiter>();
        using (_gate.EnterScope())
        {
            _checking = null;
            // A card marked for recheck is put back at the head of the queue without being stamped
            // fresh, and every waiter for it keeps waiting.
            if (_again.Remove(id))
            {
                _queue.Insert(0, id); // Re-run right away; keep every waiter for it.
                _version++;
                return;
            }
            _urgent.Remove(id);
            // The timestamp is what `IsFresh` measures `FreshFor` against. `RefreshAsync` clears
            // all of them.
            _checkedAt[id] = Time.GetUtcNow();
            foreach (Waiter waiter in _waiters)
                if (waiter.Remaining.Remove(id) && waiter.Remaining.Count == 0)
                    resume.Add(waiter);
            _waiters.RemoveAll(resume.Contains);
            // While more cards are queued and no waiter was released, the page is told at most once every 400 ms.
            if (resume.Count == 0 && _queue.Count > 0
                && Stopwatch.GetElapsedTime(_lastRefreshed) < TimeSpan.FromMilliseconds(400))
                return;
            _lastRefreshed = Stopwatch.GetTimestamp();
        }

        // The page is told before waiters resume, so an awaiting caller sees the updated order.
        Refreshed?.Invoke(this, EventArgs.Empty);
        foreach (Waiter waiter in resume)
            waiter.Done.TrySetResult();
    }

    /// <summary>One request's cards that haven't been checked yet, and the signal its caller awaits.</summary>
    private sealed class Waiter(HashSet<TweakId> remaining, bool forView)
    {
        public HashSet<TweakId> Remaining { get; } = remaining;
        /// <summary>Whether it was a view request, which a later view request releases.</summary>
        public bool ForView { get; } = forView;
        public TaskCompletionSource Done { get; } = NewSignal();
    }

    private static TaskCompletionSource NewSignal()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>The processor time this app has used so far, summed over its threads (the checking workers included).</summary>
    private static TimeSpan ProcessorTime()
    {
        using Process process = Process.GetCurrentProcess();
        return process.TotalProcessorTime;
    }

    /// <summary>Whether the undo state has been made known.</summary>
    public bool UndoKnown { get; private set; }

    /// <summary>Brings every card's Undo buttons from the backups journal, before the checks have answered.</summary>
    public async Task ShowUndoFromJournalAsync()
    {
        // A journal that can't be read in time (or at all) leaves the badges to the checks.
        IReadOnlySet<TweakId> applied;
        try
        {
            applied = await Worker.RunAsync("Reading the backups journal", _engine.TweaksWithUndo, Background.ReadTimeout);
        }
        catch (Exception exception) when (exception is TimeoutException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return;
        }

        // Assign all of them before the screen is told anything.
        foreach (TweakCardViewModel card in Cards)
            card.ShowUndoBeforeCheck(applied.Contains(card.Id));
        Refreshed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Marks the undo state as known and tells the page.</summary>
    public void MarkUndoKnown()
    {
        UndoKnown = true;
        Refreshed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Applies or undoes one card.</summary>
    public async Task ToggleAsync(TweakCardViewModel card)
    {
        ArgumentNullException.ThrowIfNull(card);
        // While another run is busy, or the card cannot toggle, the toggle does nothing.
        if (_runner.IsBusy || !card.CanToggle)
            return;
        bool undo = card.HasUndo;
        // The choice is read before the run starts, so the plan uses what was selected at the
        // moment of the click.
        string? option = card.SelectedChoice?.Value;
        await RunPlanAsync(
            undo ? Text.T($"Undoing {card.Name}") : Text.T($"Applying {card.Name}"),
            ct => undo ? _engine.PlanRevertAsync(RevertRequest.For(card.Id), ct)
                       : _engine.PlanApplyAsync(new ApplyRequest([card.Id], null, option == null ? null : new Dictionary<TweakId, string> { [card.Id] = option }), ct));
    }

    /// <summary>Plans and runs one change with the global indicator, re-checks the cards it touched, and shows its result.</summary>
    public async Task<EngineRunResult?> RunPlanAsync(string title, Func<CancellationToken, Task<ChangePlan>> plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        EngineRunResult? result = await _runner.RunAsync(title, async (progress, cancellationToken) =>
        {
            // The facts left out at start-up are read before a plan, which may depend on them.
            await CompleteFactsAsync();
            ChangePlan planned = await Background.RunAsync("Planning: " + title, plan);
            return await Background.RunAsync(title, _ => _engine.ExecuteAsync(planned, ExecuteOptions.Default, progress, cancellationToken));
        }, true);
        if (result == null)
            return null;
        // Only the tweaks the run reported on are re-checked, together with the cards in view, and
        // the refresh is awaited before the result is shown.
        await RefreshAsync(Changed(result), CancellationToken.None);
        _results.Show(result);
        return result;
    }

    /// <summary>Like RunPlanAsync, with the caller's options and progress; the result is recorded rather than shown.</summary>
    public async Task<EngineRunResult?> RunShownPlanAsync(string title, Func<CancellationToken, Task<ChangePlan>> plan, ExecuteOptions options, IProgress<EngineProgress>? progress)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(options);
        EngineRunResult? result = await _runner.RunAsync(title, async (runnerProgress, cancellationToken) =>
        {
            await CompleteFactsAsync(); // As in RunPlanAsync: the plan below must see everything the checks did.
            ChangePlan planned = await Background.RunAsync("Planning: " + title, plan); // Off the UI thread, like RunPlanAsync's.
            // The runner and the caller both receive every progress report.
            IProgress<EngineProgress> both = new Progress<EngineProgress>(p => { runnerProgress.Report(p); progress?.Report(p); });
            return await Background.RunAsync(title, _ => _engine.ExecuteAsync(planned, options, both, cancellationToken));
        }, false);
        if (result == null)
            return null;
        await RefreshAsync(Changed(result), CancellationToken.None);
        _results.Record(result); // Recorded, not shown.
        return result;
    }

    /// <summary>Like RunPlanAsync, for several plans run back to back; the sequence stops at the first one that doesn't end well.</summary>
    public async Task<EngineRunResult?> RunPlansAsync(string title, IReadOnlyList<Func<CancellationToken, Task<ChangePlan>>> plans)
    {
        ArgumentNullException.ThrowIfNull(plans);
        EngineRunResult? result = await _runner.RunAsync(title, async (progress, cancellationToken) =>
        {
            await CompleteFactsAsync();
            List<EngineRunResult> results = [];
            foreach (Func<CancellationToken, Task<ChangePlan>> function in plans)
            {
                ChangePlan planned = await Background.RunAsync("Planning: " + title, function);
                EngineRunResult one = await Background.RunAsync(title, _ => _engine.ExecuteAsync(planned, ExecuteOptions.Default, progress, cancellationToken));
                results.Add(one);
                // A plan that did not finish well stops the sequence, and no later plans are run.
                if (one.Status is not (EngineRunStatus.Completed or EngineRunStatus.CompletedWithIssues or EngineRunStatus.NothingToDo))
                    break;
            }
            return Combine(results);
        }, true);
        if (result == null)
            return null;
        await RefreshAsync(Changed(result), CancellationToken.None);
        _results.Show(result);
        return result;
    }

    /// <summary>The tweaks a run reported on, as typed ids.</summary>
    private static IEnumerable<TweakId> Changed(EngineRunResult result)
        => result.Outcomes.Select(o => TweakId.TryParse(o.Id, out TweakId id) ? id : (TweakId?)null)
            .OfType<TweakId>();

    /// <summary>Reads the facts left out at start-up (BitLocker), in the background with the read timeout, unless they have been read already.</summary>
    private async Task CompleteFactsAsync()
    {
        if (_system.IsComplete)
            return;
        // The snapshot is copied into a local so the delegate uses the same instance.
        ISystemSnapshot system = _system;
        await Background.RunAsync("Reading BitLocker", system.Complete, Background.ReadTimeout);
    }

    /// <summary>Reads what the checks left out, on the checking worker, and logs how long it took.</summary>
    private async Task ReadDeferredFactsAsync()
    {
        try
        {
            var started = Stopwatch.GetTimestamp();
            ISystemSnapshot system = _system;
            // The read runs on the checking worker, so it queues behind the checks rather than in
            // front of them.
            await Worker.RunAsync("Reading BitLocker", () =>
            {
                system.Complete();
                return true;
            }, Background.ReadTimeout);
            PerformanceLog.Write("Read the facts left out at start-up (BitLocker) in " + PerformanceLog.Time(Stopwatch.GetElapsedTime(started)) + ".");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A read that can't be made leaves the checks to answer without it.
        }
    }

    /// <summary>Runs a generic guarded operation in the background with the global indicator. No plan involved, so no Results dialog.</summary>
    public Task<EngineRunResult?> RunAsync(string title, Func<CancellationToken, Task<EngineRunResult>> operation)
        => _runner.RunAsync(title, (_, cancellationToken) => Background.RunAsync(title, _ => operation(cancellationToken)), true);

    /// <summary>Runs a plan-free sequence of one-shot actions and shows its result (no cards re-checked).</summary>
    public async Task<EngineRunResult?> RunActionsAsync(IReadOnlyList<IOneShotAction> actions, string title)
    {
        EngineRunResult? result = await _runner.RunAsync(title, (_, cancellationToken) =>
            Background.RunAsync(title, _ => _engine.RunActionsAsync(actions, false, cancellationToken)), true);
        if (result != null)
            _results.Show(result);
        return result;
    }

    /// <summary>RunActionsAsync for a run the app performs on its own: a pass with nothing to do is not reported.</summary>
    public async Task<EngineRunResult?> RunAutomaticActionsAsync(IReadOnlyList<IOneShotAction> actions, string title)
    {
        EngineRunResult? result = await _runner.RunAsync(title, (_, cancellationToken) => Background.RunAsync(title, _ => _engine.RunActionsAsync(actions, true, cancellationToken)), false);
        if (result != null && result.Status != EngineRunStatus.NothingToDo)
            _results.Show(result);
        return result;
    }

    /// <summary>The outcome of several plans run back to back: how they ended, said once, with what every one of them did.</summary>
    private static EngineRunResult Combine(IReadOnlyList<EngineRunResult> results)
    {
        // The first bad status wins. Otherwise, warnings take precedence over completed, and
        // completed over nothing to do. For example, NothingToDo plus CompletedWithWarnings gives
        // CompletedWithWarnings.
        EngineRunResult? consequential = results.FirstOrDefault(r => r.Status is not (EngineRunStatus.Completed or EngineRunStatus.CompletedWithIssues or EngineRunStatus.NothingToDo));
        return new(
            consequential?.Status ?? (results.Any(r => r.Status == EngineRunStatus.CompletedWithIssues) ? EngineRunStatus.CompletedWithIssues
                : results.Any(r => r.Status == EngineRunStatus.Completed) ? EngineRunStatus.Completed : EngineRunStatus.NothingToDo),
            [.. results.SelectMany(r => r.Outcomes)],
            results.Any(r => r.RestartNeeded),
            [.. results.SelectMany(r => r.Warnings)]);
    }
}
