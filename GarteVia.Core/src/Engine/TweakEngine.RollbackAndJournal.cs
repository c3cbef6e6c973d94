/*
 * Applies, restores, rolls back and undoes tweak changes while recording each step in journal
 * files. Handlers that implement IEffectfulChangeHandler store their side effects in the entry's
 * Original under "effects", and the same Original is passed back to them on restore. Entry and
 * operation states are saved to the journal before and after writes, so a later run can find work
 * that was cut off, including temporary registry values that RestoreTransients puts back. Every
 * save goes through SaveJournal, and _session holds the current session file, which LoadForWrite
 * points at the freshly loaded copy.
 */
using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Journal;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Engine;

public sealed partial class TweakEngine
{
    /// <summary>
    /// An effectful handler's return value replaces any earlier "effects" value in entry.Original,
    /// so a later RestoreChange gets back exactly what this apply produced.
    /// </summary>
    private void ApplyChange(IChangeHandler handler, ChangeSpec spec, JournalEntry entry, IMachineWriter writer)
    {
        if (handler is IEffectfulChangeHandler effectful)
            entry.Original["effects"] = effectful.ApplyWithEffects(spec, _d.Reader, writer);
        else
            handler.Apply(spec, writer);
    }

    /// <summary>
    /// Uses the same dispatch as ApplyChange, so an effectful handler gets back the Original
    /// holding the "effects" value it wrote.
    /// </summary>
    private void RestoreChange(IChangeHandler handler, ChangeSpec spec, System.Text.Json.Nodes.JsonNode original, IMachineWriter writer)
    {
        if (handler is IEffectfulChangeHandler effectful)
            effectful.RestoreWithEffects(spec, original, _d.Reader, writer);
        else
            handler.Restore(spec, original, writer);
    }

    /// <summary>
    /// A null tweak runs no actions. Each action fails on its own: an exception other than
    /// cancellation is logged, adds a sign-out warning when warnings is non-null, and the loop
    /// moves on. Cancellation propagates and skips the remaining actions.
    /// </summary>
    private void RunPostActions(ITweak tweak, IMachineWriter writer, List<string>? warnings)
    {
        IReadOnlyList<PostAction> actions = tweak?.PostActions ?? [];
        foreach (PostAction action in actions)
        {
            try { PostActions.Run(action, _d.Reader, writer); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.Warn($"Post-action {action} for {tweak!.Id} failed: {ex.Message}");
                warnings?.Add(Loc.T(tweak!.Name) + ": the change is saved but takes full effect after you sign out and back in.");
            }
        }
    }

    private void RestartAdaptersWithRollback(
        List<(ITweak Tweak, JournalOperation Op)> adapterOps, IMachineWriter writer,
        List<TweakOutcome> outcomes, List<string> warnings)
    {
        // Each distinct non-empty adapter behind the adapter changes of these operations is
        // restarted once, even when several tweaks touched it, so a reconnect failure is judged
        // per adapter rather than per tweak.
        foreach (Guid adapter in adapterOps.SelectMany(a => AdaptersOf(a.Op))
                     .Where(g => g != Guid.Empty)
                     .Distinct().ToList())
        {
            // When the adapter reconnects, none of its changes are touched.
            if (TryRestartAdapter(adapter, writer)) continue;

            _log.Warn($"Adapter {adapter:B} didn't reconnect after restarting; putting its changes back.");
            // Only operations that changed the failed adapter are undone; changes to other
            // adapters stay in place.
            foreach (var (tweak, op) in adapterOps.Where(a => AdaptersOf(a.Op).Contains(adapter)))
            {
                // Handlers are looked up per entry, so handlers[i] belongs to op.Entries[i], which
                // is the index pairing Rollback relies on.
                List<IChangeHandler> handlers = op.Entries.Select(e => ChangeHandlers.All[e.Kind]).ToList();
                // Passing true restores only entries marked Applied. Pending entries of these
                // operations are left as they are.
                bool undone = Rollback(op, handlers, writer, true);
                op.State = undone ? OperationState.RolledBack : OperationState.Failed;
                // The tweak's earlier outcome is removed before the new one is added, so the list
                // keeps one outcome per tweak from this rollback.
                outcomes.RemoveAll(o => o.Id == tweak.Id.Value);
                outcomes.Add(new(tweak.Id.Value, tweak.Name, undone
                    ? OutcomeKind.RolledBack
                    : OutcomeKind.RollbackFailed,
                    Loc.T("Your connection didn't come back after the adapter restarted, so this change was undone automatically.")));
            }
            // Saves the new entry and operation states. If the save fails, TrySave adds a disk
            // warning.
            if (_session is not null) TrySave(_session, warnings);

            // A second restart, now with the original settings back. If it still fails, the user
            // gets a warning to restart the PC.
            if (!TryRestartAdapter(adapter, writer))
                warnings.Add(Loc.T("Still offline: restart your PC. Your original network settings have been put back."));
        }
    }

    /// <summary>
    /// Entries that don't decode, or whose spec isn't an IAdapterChange, add nothing. One operation
    /// can list the same adapter several times, which is why the caller applies Distinct.
    /// </summary>
    private static IEnumerable<Guid> AdaptersOf(JournalOperation op) =>
        op.Entries.Select(e => TryDecode(e, out _, out var spec) ? spec : null).OfType<IAdapterChange>().Select(c => c.Adapter);

    /// <summary>
    /// Any failure other than cancellation is treated like a failed reconnect, so the caller undoes
    /// that adapter's changes.
    /// </summary>
    private bool TryRestartAdapter(Guid adapter, IMachineWriter writer)
    {
        try { return writer.Network.RestartAndWaitForConnection(adapter); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Warn($"Restarting adapter {adapter:B} failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Entries are walked newest first. If entries 1 and 2 both change target X, entry 2 restores
    /// the value that entry 1 had set, and entry 1 then restores X's value from before the
    /// operation. The method returns false when any restore fails, and true when nothing was
    /// eligible.
    /// </summary>
    private bool Rollback(JournalOperation op, IReadOnlyList<IChangeHandler> handlers, IMachineWriter writer, bool onlyApplied = false)
    {
        bool allOk = true;
        for (int i = op.Entries.Count - 1; i >= 0; i--)
        {
            JournalEntry entry = op.Entries[i];
            // Pending entries count too. BeginTransient, for example, writes to the machine while
            // the entry is still marked Pending, so a Pending entry may already have been written.
            if (entry.State is not (EntryState.Pending or EntryState.Applied)) continue;
            if (onlyApplied && entry.State != EntryState.Applied) continue;
            IChangeHandler handler = handlers[i];
            ChangeSpec spec = handler.DeserializeSpec(entry.Spec);
            entry.State = RestoreIfNeeded(handler, spec, entry, writer) ? EntryState.RolledBack : EntryState.RollbackFailed;
            allOk &= entry.State == EntryState.RolledBack;
        }
        return allOk;
    }

    /// <summary>
    /// Makes no write when the machine already matches Original. After a restore it reads the state
    /// again, so the result reflects the actual value rather than whether the write threw. Any
    /// exception other than cancellation counts as a failure.
    /// </summary>
    private bool RestoreIfNeeded(IChangeHandler handler, ChangeSpec spec, JournalEntry entry, IMachineWriter writer)
    {
        try
        {
            if (handler.MatchesOriginal(spec, entry.Original, _d.Reader)) return true;
            RestoreChange(handler, spec, entry.Original, writer);
            return handler.MatchesOriginal(spec, entry.Original, _d.Reader);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Error("Restoring " + entry.Target + " failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Only ConfirmationChoice.Confirm returns true; every other choice is a no. Cancellation from
    /// ConfirmAsync propagates.
    /// </summary>
    private async Task<bool> AskAsync(ConfirmationRequest request, CancellationToken ct)
    {
        ConfirmationAnswer answer = await _d.Confirmations.ConfirmAsync(request, ct).ConfigureAwait(false);
        _log.Info($"Confirmation {request.GetType().Name}: {answer.Choice}.");
        return answer.Choice == ConfirmationChoice.Confirm;
    }

    /// <summary>
    /// Removes registry keys a tweak created and left without values or subkeys.
    /// </summary>
    private void RemoveEmptyCreatedKeys(JournalIndex journal, IEnumerable<string> tweakIds, IMachineWriter writer)
    {
        // Ids are matched with case-sensitive ordinal comparison.
        var ids = tweakIds.ToHashSet(StringComparer.Ordinal);
        // Only entries that are already undone are considered. They are taken in descending Order,
        // so keys created by later entries are checked before keys created by earlier ones.
        var entries = journal.Entries
            .Where(e => e.Operation.TweakId is { } id && ids.Contains(id) && e.Entry.State == EntryState.Reverted)
            .OrderByDescending(x => x.Order);
        foreach (EntryRef e in entries)
        {
            // Skips entries that don't decode, handlers that don't create keys, and entries that
            // IsRevertAllowed rejects. Only IO, access and invalid-operation errors are caught;
            // other exceptions propagate.
            if (!TryDecode(e.Entry, out IChangeHandler? handler, out ChangeSpec? spec)
                || handler is not ICreatesRegistryKeys creator || !IsRevertAllowed(e.Entry, spec))
                continue;
            try { creator.RemoveCreatedKeysIfEmpty(spec, e.Entry.Original, _d.Reader, writer); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            { _log.Warn("An empty key of " + e.Entry.Target + " couldn't be removed: " + ex.Message); }
        }
    }

    /// <summary>
    /// Once a target is kept at its newer value, later calls sharing stoppedTargets return
    /// KeptNewerValue for that target without touching it. journalOk starts true, and once one save
    /// fails it stays false; because of the short-circuit &amp;&amp;, no further saves are
    /// attempted after that.
    /// </summary>
    private OutcomeKind RevertEntry(EntryRef e, IMachineWriter writer, bool restoreChanged, HashSet<string> stoppedTargets,
        ref bool journalOk, Action<string>? reason = null)
    {
        TryDecode(e.Entry, out var handler, out var spec);
        if (stoppedTargets.Contains(e.Entry.Target)) return OutcomeKind.KeptNewerValue;
        // When the change is no longer applied and the machine already matches Original, the entry
        // is marked Reverted without writing.
        if (!handler.IsApplied(spec, _d.Reader) && handler.MatchesOriginal(spec, e.Entry.Original, _d.Reader))
        {
            e.Entry.State = EntryState.Reverted;
            journalOk = journalOk && TrySave(e.File, null);
            return OutcomeKind.Reverted;
        }
        // The drift check covers only Applied entries and is skipped when restoreChanged is true.
        // Entries in other states are restored even if their value changed outside the app.
        if (e.Entry.State == EntryState.Applied && !restoreChanged && handler.IsDrifted(spec, e.Entry.Original, _d.Reader))
        {
            stoppedTargets.Add(e.Entry.Target);
            _log.Info("Kept newer value for " + e.Entry.Target + " (changed outside the app).");
            return OutcomeKind.KeptNewerValue;
        }
        // Reverting is saved before the write, so a run that is cut off leaves the entry marked as
        // mid-undo.
        e.Entry.State = EntryState.Reverting;
        journalOk = journalOk && TrySave(e.File, null);
        bool ok;
        try { RestoreChange(handler, spec, e.Entry.Original, writer); ok = handler.MatchesOriginal(spec, e.Entry.Original, _d.Reader); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Error("Undo of " + e.Entry.Target + " failed: " + ex.Message);
            // Only InvalidOperationException messages are passed to the reason callback; other
            // errors are only logged.
            if (ex is InvalidOperationException) reason?.Invoke(ex.Message);
            ok = false;
        }
        e.Entry.State = ok ? EntryState.Reverted : EntryState.RevertFailed;
        journalOk = journalOk && TrySave(e.File, null);
        _log.Info($"Undo {e.Entry.Target}: {e.Entry.State}.");
        return ok ? OutcomeKind.Reverted : OutcomeKind.RevertFailed;
    }

    /// <summary>
    /// Only a cancellation of this ct becomes a false result. An OperationCanceledException raised
    /// for some other token propagates.
    /// </summary>
    private async Task<bool> RestorePointGateAsync(SystemInfo system, bool forRevert, bool hasHigh, IMachineWriter writer, List<string>? warnings, CancellationToken ct)
    {
        try
        {
            return await RestorePointGateCoreAsync(system, forRevert, hasHigh, writer, warnings, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            _log.Info("Cancelled while Windows was making the restore point; nothing was changed.");
            return false;
        }
    }

    /// <summary>
    /// Always returns true after marking _restorePointSettled and recording the message as both a
    /// warning and a log entry.
    /// </summary>
    private bool Settle(List<string> warnings, string message)
    {
        _restorePointSettled = true;
        warnings.Add(message);
        _log.Warn(message);
        return true;
    }

    /// <summary>
    /// Original is captured before anything is written. The operation is saved as Pending before
    /// handler.Apply runs, so a crash leaves a pending Transient operation for RestoreTransients.
    /// The Applied state set afterwards is not saved here.
    /// </summary>
    private (JournalFile File, JournalOperation Op)? BeginTransient(RegistryValueChange change, IMachineWriter writer)
    {
        IChangeHandler handler = HandlerFor(change);
        var op = new JournalOperation
        {
            Id = Guid.NewGuid().ToString("N"),
            Type = OperationType.Transient,
            State = OperationState.Pending,
            StartedUtc = _d.Time.GetUtcNow(),
            Entries = [new()
            {
                Seq = 1,
                Kind = change.Kind,
                Target = change.TargetKey,
                Spec = handler.SerializeSpec(change),
                Original = handler.Capture(change, _d.Reader),
                State = EntryState.Pending,
            }],
        };
        try
        {
            JournalFile file = EnsureSession();
            file.Document.Operations.Add(op);
            SaveJournal(file);
            handler.Apply(change, writer);
            op.Entries[0].State = EntryState.Applied;
            return (file, op);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Warn("Temporary setting " + change.TargetKey + " couldn't be set: " + ex.Message);
            // If creating or saving the session failed before the operation was added, there is
            // nothing to restore.
            JournalFile? f = _session;
            if (f is not null && f.Document.Operations.Contains(op))
                EndTransient((f, op), writer);
            return null;
        }
    }

    /// <summary>
    /// Every decodable entry is restored only when needed. The operation becomes Completed only if
    /// all entries end up Reverted; an entry that doesn't decode keeps its old state, which makes
    /// the operation Failed unless that state was already Reverted.
    /// </summary>
    private void EndTransient((JournalFile File, JournalOperation Op) transient, IMachineWriter writer)
    {
        foreach (JournalEntry entry in transient.Op.Entries)
        {
            if (!TryDecode(entry, out IChangeHandler? handler, out ChangeSpec? spec)) continue;
            entry.State = RestoreIfNeeded(handler!, spec!, entry, writer) ? EntryState.Reverted : EntryState.RevertFailed;
        }
        transient.Op.State = transient.Op.Entries.All(e => e.State == EntryState.Reverted) ? OperationState.Completed : OperationState.Failed;
        TrySave(transient.File, null);
    }

    private void RestoreTransients(JournalIndex journal, IMachineWriter writer, List<string> warnings)
    {
        // Each pending transient operation is ended and reported with its own warning, whether or
        // not the restore worked.
        foreach (var pending in journal.PendingOperations(true).Where(p => p.Operation.Type == OperationType.Transient).ToList())
        {
            (JournalFile file, JournalOperation op) = pending;
            EndTransient((file, op), writer);
            string message = op.State == OperationState.Completed
                ? Loc.T("A temporary setting from an interrupted run was restored.")
                : Loc.T("A temporary setting from an interrupted run couldn't be restored.");
            warnings.Add(message);
            _log.Warn(message);
        }
    }

    /// <summary>
    /// When the data directory isn't trusted, the method returns an empty index and loads nothing.
    /// Unreadable files are set aside and left out of the returned index. _session becomes the
    /// loaded file with the same path, or null if there is none.
    /// </summary>
    private JournalIndex LoadForWrite(List<string>? warnings = null)
    {
        DataDirectoryTrust trust = DataDirectory.EnsureTrusted();
        if (trust.Note is not null) _log.Info(trust.Note);
        if (trust.Problem is not null) { warnings?.Add(trust.Problem); _log.Warn(trust.Problem); }
        if (!trust.Trusted) return new JournalIndex(new JournalLoadResult(Array.Empty<JournalFile>(), Array.Empty<WinPath>()));
        DataDirectory.EnsureReserve();
        JournalLoadResult loaded = _d.Journal.LoadAll();
        foreach (WinPath unreadable in _d.Journal.SetAsideUnreadable(loaded))
            _log.Warn("An unreadable backup file was set aside as " + unreadable.Name + ".");
        var journal = new JournalIndex(new JournalLoadResult(loaded.Files, Array.Empty<WinPath>()));
        if (_session is not null)
            _session = journal.Files.FirstOrDefault(f => f.Path.Equals(_session.Path));
        return journal;
    }

    /// <summary>
    /// Creates the session file the first time it is needed and reuses it afterwards.
    /// </summary>
    private JournalFile EnsureSession() => _session ?? (_session = _d.Journal.CreateSession(_d.CurrentUserSid));

    /// <summary>
    /// On an IOException, the filter calls ReleaseReserve, and the save is retried once only when
    /// that call returns true. A failure of the retry, like any other exception, propagates.
    /// </summary>
    private void SaveJournal(JournalFile file)
    {
        try { _d.Journal.Save(file); }
        catch (IOException) when (DataDirectory.ReleaseReserve())
        {
            _log.Warn("Saving the backup file failed; freed the reserve file and retrying.");
            _d.Journal.Save(file);
        }
    }

    /// <summary>
    /// IO and access errors become false, plus a disk warning when warnings is given. Other
    /// exceptions propagate.
    /// </summary>
    private bool TrySave(JournalFile file, List<string>? warnings)
    {
        try { SaveJournal(file); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Error($"Saving backup file {file.Path.Name} failed: {ex.Message}");
            warnings?.Add(Loc.T("The backup file couldn't be updated (is the disk full?)."));
            return false;
        }
    }

    /// <summary>
    /// Runs synchronously and returns a finished task. Unreadable counts the files that
    /// LoadReadOnly couldn't read.
    /// </summary>
    public Task<RecoveryReport> GetRecoveryStateAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        JournalIndex journal = LoadReadOnly();
        IReadOnlyList<InterruptedItem> pending = journal.PendingOperations(false).Select(p => Describe(p.Operation)).ToList();
        return Task.FromResult(new RecoveryReport(pending, journal.Loaded.Unreadable.Count));
    }

    /// <summary>
    /// The name is the tweak's name when its id parses and is found. An id that parses but isn't
    /// found falls back to the raw id, and a missing or unparsable id falls back to the localized
    /// "Undo". The item's key is the tweak id, or the operation type when there is no id.
    /// </summary>
    private InterruptedItem Describe(JournalOperation op)
    {
        string name = op.TweakId is not null && TweakId.TryParse(op.TweakId, out var parsed)
            ? Find(parsed)?.Name ?? op.TweakId
            : Loc.T("Undo");
        string detail = op.Type switch
        {
            OperationType.Apply => Loc.T($"Applying '{Loc.T(name)}' was interrupted."),
            OperationType.Revert when op.TweakId is not null => Loc.T($"Undoing '{Loc.T(name)}' was interrupted."),
            OperationType.Revert => Loc.T("Undoing changes was interrupted."),
            _ => Loc.T("A temporary setting was left in place."),
        };
        return new InterruptedItem(op.TweakId ?? op.Type.ToString(), name, detail);
    }
}
