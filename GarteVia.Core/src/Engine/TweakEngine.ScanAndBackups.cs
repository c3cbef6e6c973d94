using GarteVia.Core.Abstractions;
using GarteVia.Core.Actions;
using GarteVia.Core.Changes;
using GarteVia.Core.Journal;
using GarteVia.Core.Licensing;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Engine;

/// <summary>
/// The transaction core: scans tweaks against the machine, plans one-shot actions and
/// tweak changes, and manages the journal's backups and restore points.
/// </summary>
public sealed partial class TweakEngine
{
    private readonly EngineDependencies _d;
    private readonly EngineOptions _options;
    private readonly IEngineLog _log;
    private readonly IReadOnlyList<TargetPattern> _revertAllowlist;
    private bool _restorePointSettled;
    private JournalFile? _session;
    private bool _bcdExported;
    private volatile bool _extremeEnabled;

    public const string BitLockerSuspendId = "action.bitlocker-suspend";
    public const string BitLockerResumeId = "action.bitlocker-resume";

    public TweakEngine(EngineDependencies dependencies)
    {
        ArgumentNullException.ThrowIfNull(dependencies);
        _d = dependencies;
        _options = dependencies.Options ?? new EngineOptions();
        _log = dependencies.Log ?? NullEngineLog.Instance;
        // The allowlist is built once, from every registered tweak's declared targets plus the
        // engine's own targets. Tweaks added to the list later are not covered.
        _revertAllowlist = [.. dependencies.Tweaks.SelectMany(t => t.DeclaredTargets), .. EngineTargets.All];
        // Ids must be unique because Find returns the first match. A duplicate would make the
        // second tweak unreachable, so construction fails instead.
        var duplicate = dependencies.Tweaks.GroupBy(t => t.Id).FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
        {
            throw new ArgumentException($"Tweak {duplicate.Key} is registered twice.", nameof(dependencies));
        }
    }

    /// <summary>Every tweak the engine knows about, in display order.</summary>
    public IReadOnlyList<ITweak> Tweaks => _d.Tweaks;

    /// <summary>What this PC's licence allows.</summary>
    public TweakTier Plan => _d.Licence.Tier;

    /// <summary>True when the "Show extreme tweaks" toggle is on.</summary>
    public bool ExtremeTweaksEnabled
    {
        get => _extremeEnabled;
        set
        {
            // Only a real change is logged. The field is still written on every set.
            if (_extremeEnabled != value)
            {
                _log.Info("Show extreme tweaks: " + (value ? "on" : "off") + ".");
            }

            _extremeEnabled = value;
        }
    }

    /// <summary>A Windows Update install or restart that a one-shot must not collide with.</summary>
    public string? FinishingUpdateReason
    {
        get
        {
            // Failing to read servicing state counts as "nothing pending" rather than blocking.
            // Only IO, access and invalid-operation errors are absorbed; anything else propagates.
            try
            {
                // Without a servicing reader this never reports a reason.
                if (_d.Servicing is { } servicing)
                {
                    // A busy installer is reported ahead of a pending restart when both hold.
                    if (servicing.InstallerBusy)
                    {
                        return Loc.T("Windows is installing an update or a program right now.");
                    }
                    if (servicing.RebootPending)
                    {
                        return Loc.T("Windows is waiting for a restart to finish an update.");
                    }
                }
                return null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            { _log.Warn("Couldn't check for a pending Windows Update restart: " + ex.Message); return null; }
        }
    }

    /// <summary>Read-only machine access — present in scan/dry-run too.</summary>
    public IMachineReader Machine => _d.Reader;

    /// <summary>Whether anything may be written; false for a scan/dry-run engine.</summary>
    public bool CanWrite => _d.Writer is not null;

    /// <summary>Returns the tweak with the given id, or null.</summary>
    public ITweak? Find(TweakId id) => _d.Tweaks.FirstOrDefault(t => t.Id == id);

    /// <summary>The distinct targets of this tweak's outstanding journal entries.</summary>
    public IReadOnlyList<string> OutstandingTargets(TweakId id)
    {
        var targets = new List<string>();
        // Targets are deduplicated case-insensitively, so two entries on the same target with
        // different casing count once.
        targets.AddRange(LoadReadOnly().Outstanding(id.Value).Select(e => e.Entry.Target).Distinct(StringComparer.OrdinalIgnoreCase));
        return targets.AsReadOnly();
    }

    /// <summary>
    /// Scans every tweak against the machine right now and reports the state of each.
    /// </summary>
    public async Task<IReadOnlyList<TweakStatusResult>> ScanAsync(CancellationToken cancellationToken)
    {
        var system = _d.System();
        var journal = LoadReadOnly();
        var results = new List<TweakStatusResult>(_d.Tweaks.Count);
        // Tweaks are scanned one after another against a single system snapshot and journal load,
        // so every result reflects the same read-out.
        foreach (var tweak in _d.Tweaks)
        {
            results.Add(await StateOfAsync(tweak, system, journal, cancellationToken).ConfigureAwait(false));
        }

        return results;
    }

    /// <summary>
    /// Scans ONE tweak. Unknown ids throw.
    /// </summary>
    public async Task<TweakStatusResult> GetStateAsync(TweakId id, CancellationToken cancellationToken)
    {
        var tweak = Find(id)
            ?? throw new ArgumentException($"Unknown tweak {id}.", nameof(id));
        return await StateOfAsync(tweak, _d.System(), LoadReadOnly(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Which tweaks have outstanding recorded changes that can be undone.</summary>
    public IReadOnlySet<TweakId> TweaksWithUndo()
    {
        var with = new HashSet<TweakId>();
        foreach (var reference in LoadReadOnly().Outstanding(null))
        {
            // Operations whose tweak id doesn't parse are skipped rather than failing the whole
            // set.
            if (TweakId.TryParse(reference.Operation.TweakId, out var id))
            {
                with.Add(id);
            }
        }

        return with;
    }

    /// <summary>
    /// The name of the choice this tweak is CURRENTLY set to, or null for a binary switch or
    /// one the value of which is in none of its choices. See <c>ITweak.Choice</c>.
    /// </summary>
    public async Task<string?> CurrentChoiceAsync(TweakId id, CancellationToken cancellationToken)
    {
        var tweak = Find(id);
        var choice = tweak?.Choice;
        // Free-form choices have no fixed list to match against, so there is never a named current
        // value.
        if (tweak is null || choice is null || choice.FreeForm)
        {
            return null;
        }

        // A tweak whose change list CANNOT be enumerated is undescribable as a dropdown too: be
        // honest and say none is set, rather than crash the page over it.
        var system = _d.System();
        // Choices are tried in declared order and the first full match wins. If two choices
        // describe the same live values, the earlier one is reported.
        foreach (var value in choice.Values)
        {
            try
            {
                var changes = await tweak.DescribeChangesAsync(Context(system, value.Value), cancellationToken)
                    .ConfigureAwait(false);
                // An empty change list never counts as a match. Otherwise a choice that describes
                // no changes would report itself as set on every machine.
                if (changes.Count > 0 && changes.All(c => HandlerFor(c).IsApplied(c, _d.Reader)))
                {
                    return value.Value;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
            }
        }

        return null;
    }

    /// <summary>Whether a manual instruction looks done; its check failing reads as 'not yet'.</summary>
    public bool IsManualDone(ManualSetting manual)
    {
        ArgumentNullException.ThrowIfNull(manual);
        try
        {
            return manual.IsDone(_d.Reader);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A check that cannot even run says "not yet" — with its reason on the record.
            _log.Warn(manual.Name + " couldn't be read: " + ex.Message);
            // A check that throws reads as not done rather than failing the caller. Cancellation
            // still propagates.
            return false;
        }
    }

    /// <summary>One tweak's read-out of the machine. <paramref name="option"/> is the dropdown choice it is
    /// being asked with, or null for the binary view.</summary>
    private TweakContext Context(SystemInfo system, string? option = null) =>
        new(system, _d.Reader, option, _d.Time.GetUtcNow(), _d.Time.LocalTimeZone, _d.Journal.Paths.Root);

    private string? NoteOf(ITweak tweak, TweakContext context)
    {
        try
        {
            return tweak.StatusNote(context);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Warn($"Status note of {tweak.Id} couldn't be read: {ex.Message}");
            // A note that throws is shown as no note, so one faulty tweak can't break the scan.
            return null;
        }
    }

    /// <summary>The state the journal overlay reports, checked against live values: an
    /// interrupted or pending entry needs attention, and an applied entry is only 'Enabled'
    /// while every part of its tweak still holds its recorded value.</summary>
    private TweakStatus LiveStatusOfEntries(ITweak tweak, List<EntryRef> outstanding)
    {
        // Any entry that is not Applied, or any operation still Pending, outranks every live
        // check. The tweak reads NeedsAttention even if the machine values happen to match.
        if (outstanding.Any(e => e.Entry.State != EntryState.Applied || e.Operation.State == OperationState.Pending))
        {
            return new TweakStatus(TweakStatusKind.NeedsAttention, Loc.T("A change to this setting was interrupted or couldn't be undone."));
        }

        int still = 0;
        int restored = 0;
        int diverged = 0;
        foreach (var item in outstanding)
        {
            // An entry this build can't decode stops the loop at once. The counts gathered so far
            // are dropped, and the whole tweak reads NeedsAttention.
            if (!TryDecode(item.Entry, out var kindHandler, out var kindChange))
            {
                return new TweakStatus(TweakStatusKind.NeedsAttention, Loc.T("This change was made by a newer version of Combo's Tweaks."));
            }

            if (kindHandler.IsApplied(kindChange, _d.Reader))
            {
                still++;
            }
            else if (kindHandler.MatchesOriginal(kindChange, item.Entry.Original, _d.Reader))
            {
                restored++;
            }
            else
            {
                diverged++;
            }
        }

        // Only when every outstanding entry still holds its recorded value can the state read
        // Enabled or AwaitingRestart. One entry restored and one changed elsewhere gives
        // ChangedOutsideApp, not Partial.
        if (still == outstanding.Count)
        {
            // Before the reboot already "Enabled" would be a lie: the change is
            // live but Windows has not switched to it yet.
            bool awaitingRestart = tweak.Restart == RestartKind.Restart
                && outstanding.Any(e => e.Operation.StartedUtc > _d.Boot.LastBootUtc);
            return new TweakStatus(awaitingRestart ? TweakStatusKind.AppliedRestartPending : TweakStatusKind.Applied, null);
        }

        // Partial means some parts still hold and the rest are back at their originals, with none
        // changed by anything else. With still at 0, every part is restored or diverged, so it
        // falls through to ChangedOutsideApp.
        if (diverged == 0 && still > 0)
        {
            return new TweakStatus(TweakStatusKind.Partial, null);
        }

        return new TweakStatus(TweakStatusKind.ChangedOutsideApp, Loc.T("Something else changed this setting after Combo's Tweaks did."));
    }

    /// <summary>Whether a tweak may be applied or reverted on THIS machine right now. A
    /// machine-level blocker is named first.</summary>
    private Applicability Applicable(ITweak tweak, SystemInfo system)
    {
        // A machine-level blocker is checked first, so its reason wins over any tweak-specific
        // one.
        var blocker = system.GlobalBlocker(_options.AllowServerForContractTests);
        if (blocker is not null)
        {
            return Applicability.No(blocker);
        }

        var applicability = tweak.IsApplicable(system);
        if (!applicability)
        {
            return applicability;
        }

        // A per-user tweak is refused when the session's user differs, even if the tweak itself
        // reports applicable.
        return tweak.Flags.HasFlag(TweakFlags.PerUser) && system.Session.UserMismatch
            ? Applicability.No(PerUserMismatchText)
            : Applicability.Yes;
    }

    /// <summary>Every saved restore point, newest first. A pure read: the write lock is
    /// never touched.</summary>
    public IReadOnlyList<BackupFileInfo> ListBackups()
    {
        var index = LoadReadOnly();

        var backups = new List<BackupFileInfo>();
        backups.AddRange(
            index.Loaded.Files
                .Select(f =>
                {
                    var entries = f.Document.Operations
                        .Where(o => o.Type == OperationType.Apply)
                        .SelectMany(o => o.Entries)
                        .ToList();

                    var tweaks = f.Document.Operations
                        .Where(o => o.Type == OperationType.Apply && o.TweakId is not null)
                        .Select(o => !TweakId.TryParse(o.TweakId, out var tid) ? o.TweakId!
                            : Find(tid)?.Name ?? o.TweakId!)
                        .Distinct(StringComparer.Ordinal)
                        .ToList();

                    return new BackupFileInfo(
                        f.Document.SessionId,
                        f.Path.Name,
                        f.Document.CreatedUtc,
                        entries.Count,
                        entries.Count(e => e.IsOutstanding),
                        tweaks);
                })
                .Where(b => b.Changes > 0)
                .OrderByDescending(b => b.CreatedUtc));
        return backups.AsReadOnly();
    }

    /// <summary>
    /// Deletes one backup under the write lock. Refuses while the lock is in use, and while
    /// the file still has a pending operation or an entry the user could still revert.
    /// </summary>
    public BackupDeleteResult DeleteBackup(string sessionId)
    {
        // TryAcquire does not wait. A held lock returns Busy straight away, and disposing the
        // using block releases the lock on every return path.
        using (var writeLock = _d.Lock.TryAcquire())
        {
            if (writeLock is null)
            {
                return BackupDeleteResult.Busy;
            }

            // The journal is loaded for writing only after the lock is held, so the file list
            // can't change between the check and the delete.
            var file = LoadForWrite(null).Loaded.Files
                .FirstOrDefault(f => string.Equals(f.Document.SessionId, sessionId, StringComparison.Ordinal));
            if (file is null)
            {
                return BackupDeleteResult.NotFound;
            }

            // A pending operation blocks deletion even when its entries are not outstanding yet,
            // because its outcome is still unknown.
            bool anyChangeCanStillBeUndone = file.Document.Operations
                .Any(o => o.State == OperationState.Pending) ||
                file.Document.Operations
                    .SelectMany(o => o.Entries)
                    .Any(e => e.IsOutstanding);
            if (anyChangeCanStillBeUndone)
            {
                _log.Info("Backup " + file.Path.Name + " not deleted: it still holds changes that can be undone.");
                return BackupDeleteResult.StillHasChanges;
            }

            bool deleted = _d.Journal.Delete(file);
            _log.Info(
                "Backup " + file.Path.Name + " " +
                (deleted ? "deleted at the user's request." : "was already gone."));
            // A file that vanished between loading and deleting reports NotFound, not Deleted.
            return deleted ? BackupDeleteResult.Deleted : BackupDeleteResult.NotFound;
        }
    }

    /// <summary>
    /// Saves a user-requested System Restore point now, with no changes. Takes the write lock.
    /// </summary>
    /// <returns>
    /// null on success; otherwise a short, human explanation of why it could not
    /// be taken this time.
    /// </returns>
    public async Task<string?> CreateRestorePointNowAsync(string description, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(description);
        // A read-only engine is a caller error and throws. A busy lock or an unavailable System
        // Restore is a normal outcome and returns text.
        var writer = _d.Writer ?? throw new InvalidOperationException("This engine is read-only (scan / dry run).");

        using var writeLock = _d.Lock.TryAcquire();
        if (writeLock is null)
        {
            return Loc.T("Another Combo's Tweaks operation is running. Try again when it has finished.");
        }

        // Safe Mode is treated as NotAvailable without asking the restore-point service.
        var availability = _d.System().Boot.IsSafeMode
            ? RestorePointAvailability.NotAvailable
            : _d.RestorePoints.GetAvailability();
        var message = availability switch
            {
                RestorePointAvailability.Available => await TryCreateRestorePointAsync(writer, cancellationToken, description).ConfigureAwait(false),
                RestorePointAvailability.Covered =>
                    Loc.T("System Protection (System Restore) is turned off for your system drive. Turn it on in System Properties › System Protection first."),
                RestorePointAvailability.Disabled =>
                    Loc.T("System Restore is turned off by your organisation."),
                _ => Loc.T("System Restore isn't available here (Safe Mode, Windows Sandbox or this edition of Windows)."),
            };

        _log.Info(message is null
            ? "Restore point \"" + description + "\" created at the user's request."
            : "Restore point not created: " + message);
        return message;
    }

    /// <summary>Why a per-user setting can't be changed from another account.</summary>
    internal static string PerUserMismatchText => Loc.T(
        "This setting belongs to the signed-in Windows user. Run Combo's Tweaks from their own account (not with another account's admin password) to change it.");

    /// <summary>
    /// The same sentence for other callers that must say it too.
    /// </summary>
    public static string PerUserMismatchTextPublic => PerUserMismatchText;

    /// <summary>
    /// The clock the engine runs on.
    /// </summary>
    public TimeProvider Time => _d.Time;

    /// <summary>
    /// Decides what running the given actions will do, without running them. A blocked
    /// action gets a plan that carries its reason instead.
    /// </summary>
    public async Task<IReadOnlyList<ActionPlan>> PlanActionsAsync(
        IReadOnlyList<IOneShotAction> actions,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actions);
        var system = _d.System();
        var plans = new List<ActionPlan>();
        foreach (var action in actions)
        {
            // A blocked action is never asked to plan itself. Its plan carries only the id, the
            // name and the blocker text.
            plans.Add(ActionBlocker(action, system) is { } blocker
                ? new ActionPlan(action.Id, action.Name, null, null, Array.Empty<string>(), blocker)
                : await action.PlanAsync(cancellationToken).ConfigureAwait(false));
        }

        return plans;
    }

    /// <summary>Why a one-shot action may not run on this machine right now, or null.</summary>
    private string? ActionBlocker(IOneShotAction action, SystemInfo system)
    {
        var global = system.GlobalBlocker(_options.AllowServerForContractTests);
        if (global is not null)
        {
            return global;
        }

        if (action.PerUser && system.Session.UserMismatch)
        {
            return PerUserMismatchText;
        }

        // An action that returns null for applicability counts as applicable.
        var applicability = action.IsApplicable(system);
        if (applicability is not null && !applicability.IsApplicable)
        {
            return applicability.Reason;
        }

        var needed = Plans.TierOfAction(action.Id);
        // Tiers compare as ordered values, so any licence tier at or above the action's needed
        // tier lets it run.
        return needed <= _d.Licence.Tier ? null : PlanText(needed);
    }

    /// <summary>
    /// Dry run: what applying a tweak would do.
    /// </summary>
    public async Task<ChangePlan> PlanApplyAsync(ApplyRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The journal is read without the write lock, so the plan can go stale before anything is
        // applied.
        return await PlanApplyCoreAsync(request, _d.System(), LoadReadOnly(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Plans a revert WITHOUT executing anything, the revert mirror of
    /// <see cref="PlanApplyAsync"/>.</summary>
    public Task<ChangePlan> PlanRevertAsync(RevertRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        // The revert plan is built synchronously and wrapped in a completed task. Cancellation is
        // checked only once, beforehand.
        return Task.FromResult(PlanRevertCore(request, _d.System(), LoadReadOnly(), out _));
    }

    /// <summary>The refusal text for a plan blocked by the current licence.</summary>
    private string PlanText(TweakTier needs) =>
        Loc.T($"Needs {Loc.T(TweakTiers.Display(needs))} (this PC has {Loc.T(TweakTiers.Display(_d.Licence.Tier))}).");
}
