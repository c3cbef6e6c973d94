using System.Text.Json.Nodes;
using GarteVia.Core.Actions;
using GarteVia.Core.Changes;
using GarteVia.Core.Journal;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Engine;

/// <summary>
/// The single authority for changing the machine.
/// Owns applying, recovering, reverting, and history;
/// the front ends only display what it returns. Methods that write
/// take the operation lock first.
/// </summary>
public sealed partial class TweakEngine
{
    // ----- Recovery -----

    /// <summary>
    /// Settles operations left unfinished by a previous run or an interruption,
    /// using each entry's own record of what it changed. Every settled
    /// operation comes back as an outcome.
    /// </summary>
    public Task<EngineRunResult> RecoverAsync(RecoveryChoice choice, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var writer = _d.Writer ?? throw new InvalidOperationException("This engine is read-only.");
        using var writeLock = _d.Lock.TryAcquire();
        if (writeLock is null)
        {
            return Task.FromResult(EngineRunResult.Refused(
                EngineRunStatus.Busy, Loc.T("Another Combo's Tweaks operation is running.")));
        }

        var warnings = new List<string>();
        var journal = LoadForWrite(warnings);
        // Transient records are settled before pending operations, so the loop below only sees
        // apply and revert work.
        RestoreTransients(journal, writer, warnings);

        var outcomes = new List<TweakOutcome>();
        // Snapshot: the loop saves as it goes, so don't enumerate the live list.
        foreach (var (file, op) in journal.PendingOperations(false).ToList())
        {
            var identity = Describe(op);
            var result = op.Type == OperationType.Apply
                ? RecoverApply(op, choice, writer)
                : FinishRevert(op, journal, writer);

            // Only RevertFailed leaves the operation Failed. A kept, already-original or restored
            // apply, and a finished revert, all count as Completed.
            op.State = result == OutcomeKind.RevertFailed ? OperationState.Failed : OperationState.Completed;
            // Post-actions run for the operation's own tweak even when recovery kept it as set. A
            // null or unparsable id skips them here; an "undo everything" revert runs them per
            // touched tweak inside FinishRevert.
            if (op.TweakId is not null && TweakId.TryParse(op.TweakId, out var revertedId))
            {
                RunPostActions(Find(revertedId), writer, warnings);
            }

            // Saved per operation, so an interruption during recovery keeps whatever has already
            // been settled.
            TrySave(file, warnings);
            _log.Info($"Recovery: {identity.Description} → {result}.");
            outcomes.Add(new TweakOutcome(identity.Id, identity.Name,
                result == OutcomeKind.RevertFailed ? OutcomeKind.RevertFailed : OutcomeKind.Recovered,
                identity.Description));
        }

        // Completed needs every outcome Recovered. One RevertFailed makes it CompletedWithIssues, and an
        // empty list is NothingToDo.
        var status = outcomes.Count == 0
            ? EngineRunStatus.NothingToDo
            : outcomes.All(o => o.Kind == OutcomeKind.Recovered) ? EngineRunStatus.Completed : EngineRunStatus.CompletedWithIssues;
        return Task.FromResult(new EngineRunResult(status, outcomes, false, warnings));
    }

    /// <summary>
    /// Closes backup entries whose setting wasn't set before and
    /// isn't set now (see <see cref="IsProvablyUnchanged"/>), so the next
    /// start-up doesn't ask about something that left the machine
    /// untouched. An entry that no longer decodes, or a machine that
    /// can't be read right now, is simply left for the normal check,
    /// which is conservative. Once an entry is closed, a second run
    /// finds nothing to close.
    /// </summary>
    public int CloseUnchangedEntries()
    {
        // Common case: nothing to close. No reason to take the lock and
        // re-enumerate if the unlocked read sees no candidate — the locked
        // pass below re-checks under the lock.
        if (!LoadReadOnly().Outstanding().Any(IsProvablyUnchanged)) return 0;
        // Another operation holds the lock, so this returns 0 and leaves the entries for a later
        // start-up instead of waiting.
        using var writeLock = _d.Lock.TryAcquire();
        if (writeLock is null) return 0;

        var closed = 0;
        // Reloaded under the lock because the unlocked check above may be stale. ToList snapshots
        // the candidates because each iteration saves its file.
        foreach (var entry in LoadForWrite()
                     .Outstanding()
                     .Where(IsProvablyUnchanged)
                     .ToList())
        {
            // A failed revert becomes Reverted and a failed rollback becomes RolledBack, so the
            // history keeps saying which direction the operation was going.
            var wasRevertFailed = entry.Entry.State == EntryState.RevertFailed;
            entry.Entry.State = wasRevertFailed ? EntryState.Reverted : EntryState.RolledBack;
            entry.Entry.Note = "Closed at start-up: it wasn't set before and isn't now, so nothing changed.";
            // The operation is marked RolledBack only once none of its entries is outstanding; one
            // entry that still needs attention keeps the whole operation Failed.
            if (entry.Operation.State == OperationState.Failed &&
                !entry.Operation.Entries.Any(e => e.IsOutstanding))
            {
                entry.Operation.State = OperationState.RolledBack;
            }

            // The count and the log line follow a successful save only; if the save fails the
            // in-memory change is not counted, and the next start-up finds the entry again.
            if (TrySave(entry.File, null))
            {
                closed++;
                // The cast holds because IsProvablyUnchanged only lets machine-wide
                // RegistryValueChange entries through.
                var change = (RegistryValueChange)ChangeHandlers.All[entry.Entry.Kind]
                    .DeserializeSpec(entry.Entry.Spec);
                // True only when the key exists and has neither values nor subkeys, which is when
                // the log adds that an empty key remains.
                var keyStillExists = _d.Reader.Registry.KeyExists(change.Key)
                                     && _d.Reader.Registry.GetValueNames(change.Key).Count == 0
                                     && _d.Reader.Registry.GetSubKeyNames(change.Key).Count == 0;
                _log.Info($"Closed the open backup entry for {entry.Operation.TweakId} ({change.Key}\\{change.ValueName}): it wasn't set before and " +
                          $"isn't now, so nothing changed.{(keyStillExists ? " The empty key it was meant for stays; it has no effect." : string.Empty)}");
            }
        }

        return closed;
    }

    /// <summary>
    /// True when acting on <paramref name="entry"/> would change nothing,
    /// and that is provable: its rollback or revert failed in an operation
    /// that is no longer pending, it is a machine-wide registry value that
    /// wasn't set before this app changed it (original said so), and
    /// nothing currently sets it — so the set and its revert would both be
    /// no-ops.
    ///
    /// Everything else — a per-user value, a BCD element, or one that
    /// still reads as set — stays for the normal Undo/Restore checks.
    /// </summary>
    private bool IsProvablyUnchanged(EntryRef entry)
    {
        if (entry.Entry.State is not (EntryState.RollbackFailed or EntryState.RevertFailed)) return false;
        // An operation still pending belongs to recovery, which settles it first; closing one of
        // its entries here would bypass that choice.
        if (entry.Operation.State == OperationState.Pending) return false;
        if (!TryDecode(entry.Entry, out _, out var change)) return false;
        if (change is not RegistryValueChange { IsPerUser: false } registry) return false;
        if (!IsRevertAllowed(entry.Entry, change)) return false;
        // A missing or null "valueExisted" counts as true, so an entry whose original state is
        // unknown is never closed here; only a recorded "didn't exist" qualifies.
        if (entry.Entry.Original["valueExisted"]?.GetValue<bool>() ?? true) return false;
        try
        {
            // Any read failure other than cancellation answers "not provably unchanged", so the
            // entry stays open for the normal Undo/Restore checks rather than being closed on a
            // guess.
            return !_d.Reader.Registry.Read(registry.Key, registry.ValueName).IsPresent;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Settles an interrupted apply: each entry that may have been written
    /// is kept (when asked to and it is still set), recognised as already
    /// back to its original, or restored.
    /// </summary>
    private OutcomeKind RecoverApply(JournalOperation op, RecoveryChoice choice, IMachineWriter writer)
    {
        var failed = false;
        // NotApplied, Reverted and failed entries were settled earlier. Only entries that may have
        // been written are examined.
        foreach (var entry in op.Entries.Where(e => e.State is EntryState.Pending or EntryState.Applied))
        {
            // An entry that can't be decoded, or whose revert isn't allowed, is left in its state
            // but makes the whole apply RevertFailed.
            if (!TryDecode(entry, out var handler, out var change) || !IsRevertAllowed(entry, change))
            {
                failed = true;
            }
            else
            {
                var applied = handler.IsApplied(change, _d.Reader);
                // Not applied but matching the original: a Pending entry never took effect
                // (NotApplied), and an Applied one is already back (Reverted). Nothing is written
                // in either case.
                if (!applied && handler.MatchesOriginal(change, entry.Original, _d.Reader))
                {
                    entry.State = entry.State == EntryState.Pending ? EntryState.NotApplied : EntryState.Reverted;
                }
                else if (applied && choice == RecoveryChoice.KeepAsIs)
                {
                    entry.State = EntryState.Applied;
                }
                else
                {
                    var restored = RestoreIfNeeded(handler, change, entry, writer);
                    entry.State = restored ? EntryState.Reverted : EntryState.RevertFailed;
                    failed |= !restored;
                }
            }
        }

        return failed ? OutcomeKind.RevertFailed : OutcomeKind.Recovered;
    }

    /// <summary>
    /// Finishes an interrupted revert: every entry it targeted that is still
    /// applied (and not changed by someone else since) or mid-revert is
    /// restored. For an "undo everything" the post-actions of each touched
    /// tweak run afterwards.
    /// </summary>
    private OutcomeKind FinishRevert(JournalOperation op, JournalIndex journal, IMachineWriter writer)
    {
        var failed = false;
        var touchedTweaks = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entryId in op.Reverts)
        {
            var entry = journal.Find(entryId);
            // Entries already settled, or absent from the journal, are skipped, so finishing a
            // revert twice writes nothing the second time.
            if (entry is null || entry.Entry.State is not (EntryState.Applied or EntryState.Reverting))
            {
                continue;
            }

            if (!TryDecode(entry.Entry, out var handler, out var change) || !IsRevertAllowed(entry.Entry, change))
            {
                failed = true;
            }
            else if (entry.Entry.State != EntryState.Applied || !handler.IsDrifted(change, entry.Entry.Original, _d.Reader))
            {
                var restored = RestoreIfNeeded(handler, change, entry.Entry, writer);
                entry.Entry.State = restored ? EntryState.Reverted : EntryState.RevertFailed;
                failed |= !restored;
                // Each entry's own file is saved right away because reverted entries can live in a
                // different session file from the revert operation.
                TrySave(entry.File, null);
                if (entry.Operation.TweakId is not null)
                {
                    touchedTweaks.Add(entry.Operation.TweakId);
                }
            }
        }

        // A single-tweak revert gets its post-actions from RecoverAsync. Only "undo everything"
        // runs them here, once per distinct tweak it touched.
        if (op.TweakId is null)
        {
            foreach (var touched in touchedTweaks)
            {
                RunPostActions(TweakId.TryParse(touched, out var tweakId) ? Find(tweakId) : null, writer, null);
            }
        }

        return failed ? OutcomeKind.RevertFailed : OutcomeKind.Recovered;
    }

    // ----- Changes (current state and report) -----

    private static string FinishingUpdatePauseText
        => Loc.T("Windows is finishing an update, which can restart more than once, so BitLocker can't be paused for just one restart. Have your recovery key ready (aka.ms/myrecoverykey) before you restart.");

    /// <summary>
    /// When the oldest completed apply among the retained records ran,
    /// or null if there is none.
    /// </summary>
    public DateTimeOffset? FirstChangeUtc() =>
        LoadReadOnly().Files.SelectMany(f => f.Document.Operations)
            .Where(op => op.Type == OperationType.Apply && op.State == OperationState.Completed)
            .Select(op => (DateTimeOffset?)op.StartedUtc)
            .Min();

    public Task<ChangeReport> BuildReportAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var journal = LoadReadOnly();

        var changes = new List<ReportChange>();
        var warnings = new List<string>();
        foreach (var entry in journal.Outstanding())
        {
            // A failed decode skips the entry: it gets a warning and no row in the change list.
            if (!TryDecode(entry.Entry, out var handler, out var change))
            {
                // Recorded by a newer build's handler; can't be described or reverted here.
                warnings.Add(Loc.T($"{Loc.T(TweakDisplayName(entry.Operation.TweakId))}: made by a newer version of {ProductInfo.Name}."));
                continue;
            }

            string current;
            try
            {
                current = handler.IsApplied(change, _d.Reader)
                    ? Loc.T("as set")
                    : handler.MatchesOriginal(change, entry.Entry.Original, _d.Reader)
                        ? Loc.T("back to original")
                        : Loc.T("changed outside the app");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                current = Loc.T("couldn't be read");
            }

            changes.Add(new ReportChange(
                TweakDisplayName(entry.Operation.TweakId), handler.DescribeTarget(change), handler.DescribeOriginal(entry.Entry.Original),
                handler.DescribeDesired(change), current, entry.Operation.StartedUtc));

            // Outstanding entries that aren't cleanly Applied, or whose operation is still
            // pending, are listed and also raised as warnings.
            if (entry.Entry.State != EntryState.Applied || entry.Operation.State == OperationState.Pending)
            {
                warnings.Add(Loc.T($"{Loc.T(TweakDisplayName(entry.Operation.TweakId))}: {handler.DescribeTarget(change)} – interrupted or couldn't be undone ({entry.Entry.State})."));
            }
        }

        var history = journal.Files
            .SelectMany(f => f.Document.Operations.Select(op => (f.Document.Ordinal, op)))
            .Where(x => x.op.Type != OperationType.Transient)
            .OrderBy(x => x.Ordinal).ThenBy(x => x.op.StartedUtc)
            .Select(x =>
            {
                var op = x.op;
                string action;
                if (op.Type == OperationType.Apply)
                {
                    action = Loc.T($"Applied {Loc.T(TweakDisplayName(op.TweakId))}");
                }
                else if (op.TweakId == BitLockerSuspendId)
                {
                    action = Loc.T("Paused BitLocker for one restart");
                }
                else if (op.TweakId == BitLockerResumeId)
                {
                    action = Loc.T("Resumed BitLocker");
                }
                else if (op.Type == OperationType.Action)
                {
                    action = Loc.T($"Ran {op.TweakId} (can't be undone)");
                }
                else
                {
                    action = op.TweakId is not null ? Loc.T($"Undid {Loc.T(TweakDisplayName(op.TweakId))}") : Loc.T("Undo everything");
                }

                string result = op.State switch
                {
                    OperationState.Completed => Loc.T("done"),
                    OperationState.RolledBack => Loc.T("failed and was put back"),
                    OperationState.Pending => Loc.T("interrupted"),
                    _ => Loc.T("needs attention"),
                };
                return new ReportHistoryItem(op.StartedUtc, action, result);
            })
            .ToList();

        return Task.FromResult(new ChangeReport(_d.Time.GetUtcNow(), ProductInfo.Version, changes, history, warnings, journal.Loaded.Unreadable.Count));
    }

    // ----- BitLocker during a change -----

    /// <summary>
    /// The system drive's BitLocker state. Where BitLocker can't be
    /// controlled, the status comes from the gathered system facts and
    /// the drive is reported as not suspended.
    /// </summary>
    public BitLockerVolume ReadBitLocker() =>
        _d.BitLocker?.Read()
        ?? new BitLockerVolume(_d.System().Security.BitLocker?.Status ?? BitLockerStatus.Unknown, false, Array.Empty<string>());

    /// <summary>
    /// What this app's changes since the last start mean for BitLocker.
    /// Read-only: it reads the journal and the drive and leaves any
    /// action to the caller.
    /// </summary>
    public BitLockerAdvice GetBitLockerAdvice()
    {
        if (_d.BitLocker is null) return BitLockerAdvice.None;

        var journal = LoadReadOnly();
        var appBootChanges = BootChangesSinceBoot(journal);
        var pausedByUs = PausedByUsSinceBoot(journal);
        // With no boot-setting change and no pause of ours since boot, the drive isn't read at
        // all.
        if (appBootChanges.Count == 0 && !pausedByUs) return BitLockerAdvice.None;

        var volume = _d.BitLocker.Read();
        return new BitLockerAdvice(
            appBootChanges.Count > 0 && volume.NeedsPause,
            pausedByUs && volume.Suspended,
            volume);
    }

    /// <summary>
    /// Pauses BitLocker for one restart, when the drive needs it.
    /// The journal entry is written <em>before</em> the machine is touched,
    /// so an interruption still leaves a record. Blocked in Safe Mode
    /// (where BitLocker can't be managed) and while Windows is finishing
    /// an update. Returns null on success, otherwise the reason.
    /// </summary>
    public string? PauseBitLockerForNextRestart()
    {
        if (_d.BitLocker is null)
        {
            return "BitLocker can't be controlled on this PC.";
        }

        var system = _d.System();
        if (PauseBlocker(system) is { } blocker)
        {
            return blocker;
        }

        using var writeLock = _d.Lock.TryAcquire();
        if (writeLock is null)
        {
            return "Another Combo's Tweaks operation is running.";
        }

        var warnings = new List<string>();
        // Loaded for write so stuck entries are settled before the new action record is appended.
        LoadForWrite(warnings); // settle anything stuck before adding a new entry

        // A drive that doesn't need a pause returns null (success) without writing a journal
        // record.
        return _d.BitLocker.Read().NeedsPause
            ? RecordBitLockerAction(BitLockerSuspendId, "Pause BitLocker for one restart", _d.BitLocker.SuspendForOneRestart, warnings)
            : null;
    }

    /// <summary>
    /// Turns BitLocker back on.
    /// Over-protecting isn't dangerous, so unlike pausing it isn't blocked
    /// by Safe Mode or a pending update, but it still goes through the
    /// locked, journalled path so it shows up in the report like the
    /// change that preceded it.
    /// </summary>
    public string? ResumeBitLocker()
    {
        if (_d.BitLocker is null)
        {
            return Loc.T("BitLocker can't be controlled on this PC.");
        }

        using var writeLock = _d.Lock.TryAcquire();
        if (writeLock is null)
        {
            return Loc.T("Another Combo's Tweaks operation is running. Try again when it has finished.");
        }

        var warnings = new List<string>();
        LoadForWrite(warnings);

        return RecordBitLockerAction(BitLockerResumeId, "Resume BitLocker", _d.BitLocker.Resume, warnings);
    }

    private string? PauseBlocker(SystemInfo system)
    {
        if (_d.BitLocker is null)
        {
            return Loc.T("BitLocker can't be paused from Combo's Tweaks here. Have your recovery key ready (aka.ms/myrecoverykey).");
        }

        if (system.Boot.IsSafeMode)
        {
            return Loc.T("BitLocker can't be paused in Safe Mode. Have your recovery key ready (aka.ms/myrecoverykey).");
        }

        return FinishingUpdateReason is null ? null : FinishingUpdatePauseText;
    }

    private string? RecordBitLockerAction(string id, string name, Func<string?> run, List<string> warnings)
    {
        var file = EnsureSession();
        var operation = new JournalOperation
        {
            Id = Guid.NewGuid().ToString("N"),
            Type = OperationType.Action,
            TweakId = id,
            State = OperationState.Pending,
            StartedUtc = _d.Time.GetUtcNow(),
        };
        file.Document.Operations.Add(operation);
        // The record must be on disk before run() touches the machine. If it can't be saved, it is
        // removed from memory and nothing is done.
        if (!TrySave(file, warnings))
        {
            file.Document.Operations.Remove(operation);
            return Loc.T("the backup file couldn't be saved");
        }

        string? error;
        try
        {
            // Exceptions other than cancellation become the returned error, so the record is still
            // closed as Failed rather than left Pending.
            error = run();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            error = ex.Message;
        }

        operation.State = error is null ? OperationState.Completed : OperationState.Failed;
        TrySave(file, warnings);
        _log.Info(error is null ? $"{name}: done." : $"{name} failed: {error}");
        return error;
    }

    /// <summary>
    /// Boot-configuration changes made or undone by this app since Windows
    /// last started, as names for display. BitLocker checks these settings
    /// at boot, so they matter until the next restart.
    /// </summary>
    private List<string> BootChangesSinceBoot(JournalIndex journal)
    {
        var since = _d.Boot.LastBootUtc;
        var ids = new List<string>();
        // Only operations started after the last boot count, because BitLocker reads boot settings
        // at start-up and earlier changes are already behind it.
        foreach (var op in journal.Files.SelectMany(f => f.Document.Operations).Where(o => o.StartedUtc > since))
        {
            var inScope = op.Type switch
            {
                OperationType.Apply => op.Entries.Any(e => e.Kind == "bcd.element"
                                                           && e.State is EntryState.Applied
                                                             or EntryState.Reverting
                                                             or EntryState.RevertFailed
                                                             or EntryState.Reverted),
                OperationType.Revert => op.Reverts
                    .Select(journal.Find)
                    .Any(e => e is { Entry.Kind: "bcd.element", Entry.State: EntryState.Reverted }),
                _ => false,
            };
            if (!inScope)
            {
                continue;
            }

            if (op.TweakId is not null)
            {
                var name = Tweaks.FirstOrDefault(t => t.Id.Value == op.TweakId)?.Name ?? op.TweakId;
                ids.Add(op.Type == OperationType.Revert ? Loc.T($"Undid {Loc.T(name)}") : name);
            }
            else
            {
                ids.Add(Loc.T("Undo everything (boot settings)"));
            }
        }

        // Deduplicated so a tweak applied and reapplied since boot shows once.
        return ids.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Whether the last BitLocker action this app took was one that pauses
    /// protection, checked against when Windows last started: a pause only
    /// applies to the next start, so one recorded before that start is
    /// already cancelled by the boot, whatever the current state claims.
    /// </summary>
    private bool PausedByUsSinceBoot(JournalIndex journal)
    {
        var since = _d.Boot.LastBootUtc;
        // Only completed pause and resume actions after the last boot count. The latest one
        // decides, so a resume after a pause cancels it.
        var last = journal.Files.SelectMany(f => f.Document.Operations)
            .Where(o => o.Type == OperationType.Action
                        && o.State == OperationState.Completed
                        && o.StartedUtc > since
                        && o.TweakId is BitLockerSuspendId or BitLockerResumeId)
            .OrderBy(o => o.StartedUtc)
            .LastOrDefault();
        return last?.TweakId == BitLockerSuspendId;
    }
}
