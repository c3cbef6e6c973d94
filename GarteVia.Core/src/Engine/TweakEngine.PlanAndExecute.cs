/*
 * Builds apply and revert plans from the tweak catalogue and the on-disk journal, then executes a
 * plan under a write lock. Apply planning keeps exclusive groups apart, blocks work in Safe Mode
 * or over unfinished operations, and orders tweaks by phase and then catalogue position. Revert
 * planning picks outstanding journal entries for the request's scope and walks each tweak's
 * entries newest first. Each entry must decode, pass the allowlist and belong to the current
 * account, and drift is flagged only at the top of a target's stack. Executing a plan loads the
 * journal and gives back transient holds before dispatching. Applying one tweak journals it first,
 * then writes, saves and verifies each change, and rolls back on failure.
 */
using System.Globalization;
using System.Security.Cryptography;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Journal;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Engine;

/// <summary>
/// Plans and executes changes to the PC, and shows what Combo's Tweaks has changed so it can put it back.
/// One per session: the session's backup file is created lazily by the first real change, so exploring
/// (scan, plan, dry run) never writes anything.
/// </summary>
public sealed partial class TweakEngine
{
// ------------------------------------------------------------------ Apply planning

    private string? ExclusiveConflict(ITweak tweak, JournalIndex journal, Dictionary<string, ITweak> groupsInPlan)
    {
        // A tweak with no exclusive group can never conflict, so the null check ends the method
        // early.
        var group = tweak.ExclusiveGroup;
        if (group is null)
        {
            return null;
        }

        // Already applied by somebody (this session included): the user has to choose which one stays.
        var alreadyOn = _d.Tweaks.FirstOrDefault(t =>
            !ReferenceEquals(t, tweak)
            && t.ExclusiveGroup == group
            && journal.Outstanding(t.Id.Value).Any());
        // Any other catalogue tweak in the same group with outstanding journal entries counts as
        // on. This check runs before the in-plan check, so an existing tweak is named in
        // preference to one only being planned.
        if (alreadyOn is not null)
        {
            return Loc.T($"\"{Loc.T(alreadyOn.Name)}\" is on. Only one {Loc.T(group)} can be on at a time: turn it off first.");
        }

        // groupsInPlan maps a group to the tweak already claiming it in this plan. If A claims
        // "power plan" and B from the same group arrives, B gets this message; A checked against
        // its own entry passes.
        if (groupsInPlan.TryGetValue(group, out var other) && !ReferenceEquals(other, tweak))
        {
            return Loc.T($"Only one {Loc.T(group)} can be on at a time, and \"{Loc.T(other.Name)}\" is being turned on.");
        }

        return null;
    }

    private string? ApplyBlocker(SystemInfo system, JournalIndex journal)
    {
        // Safe Mode is checked first, so it is the message shown even when an interrupted
        // operation also exists.
        if (system.Boot.IsSafeMode)
        {
            return Loc.T("Windows is in Safe Mode. Tweaks can't be applied in Safe Mode, but you can still undo changes.");
        }

        // An unfinished (or damaged) operation gets resolved before anything else is applied on top of it.
        if (journal.PendingOperations(false).Any())
        {
            return Loc.T("An earlier change was interrupted. Finish or undo it first (Combo's Tweaks offers this when it starts).");
        }

        return null;
    }

    private List<ITweak> ResolveInApplyOrder(ApplyRequest request, List<SkippedItem> skipped)
    {
        var resolved = new List<ITweak>();
        // Distinct drops repeated IDs, so a tweak listed twice is resolved and applied once. IDs
        // not in the catalogue become UnknownTweak skip rows instead of failing the request.
        foreach (var id in request.Tweaks.Distinct())
        {
            var tweak = Find(id);
            if (tweak is null)
            {
                skipped.Add(new SkippedItem(id.Value, id.Value, SkipReason.UnknownTweak, Loc.T("There is no tweak with this ID.")));
                continue;
            }

            resolved.Add(tweak);
        }

        // The order is set by phase first and catalogue position second. With two tweaks in the
        // same phase at catalogue indexes 7 and 2, the one at index 2 runs first, whatever order
        // the request listed them in.
        return resolved.OrderBy(static t => (int)t.Phase).ThenBy(IndexOf).ToList();
    }

    /// <summary>
    /// Matches by reference, not by ID, against the catalogue list. A tweak not found there gets
    /// int.MaxValue and sorts after every catalogued tweak of its phase.
    /// </summary>
    private int IndexOf(ITweak tweak)
    {
        for (var i = 0; i < _d.Tweaks.Count; i++)
        {
            if (ReferenceEquals(_d.Tweaks[i], tweak))
            {
                return i;
            }
        }

        return int.MaxValue;
    }

// ------------------------------------------------------------------ Revert planning

    private ChangePlan PlanRevertCore(RevertRequest request, SystemInfo system, JournalIndex journal,
        out List<EntryRef> entries)
    {
        entries = new List<EntryRef>();
        var skipped = new List<SkippedItem>();
        var drifted = new List<DriftItem>();

        // Only the Tweak scope narrows Outstanding by ID. Every other scope passes null here and
        // narrows later through the list, target or session filters.
        var tweakId = request.Scope == RevertScope.Tweak
            ? request.Tweak?.Value
            : null;
        if (request.Scope == RevertScope.Tweak && tweakId is null)
        {
            throw new ArgumentException("Tweak ID required.", nameof(request));
        }

        // The explicit "these tweaks" set: only the listed tweaks' records apply (always newest-first).
        var listFilter = request.Scope == RevertScope.TweakList
            ? new HashSet<string>((request.TweakList ?? throw new ArgumentException("Tweak IDs required.", nameof(request))).Select(static t => t.Value), StringComparer.Ordinal)
            : null;

        // An entry is kept only if all of these hold. Its operation must not be Pending, since
        // interrupted work is resolved elsewhere. The entry must be Applied, RollbackFailed or
        // RevertFailed. It must also match any target key, target prefix (both case-insensitive)
        // or session ID the request gives.
        var candidates = journal
            .Outstanding(tweakId)
            .Where(e => listFilter is null || e.Operation.TweakId is { } cid && listFilter.Contains(cid))
            .Where(e => e.Operation.State != OperationState.Pending
                && e.Entry.State is EntryState.Applied or EntryState.RollbackFailed or EntryState.RevertFailed)
            .Where(e => request.TargetKey is null || string.Equals(e.Entry.Target, request.TargetKey, StringComparison.OrdinalIgnoreCase))
            .Where(e => request.TargetPrefix is null || e.Entry.Target.StartsWith(request.TargetPrefix, StringComparison.OrdinalIgnoreCase))
            .Where(e => request.Scope != RevertScope.Session || string.Equals(e.File.Document.SessionId, request.SessionId, StringComparison.Ordinal))
            .ToList();

        var perTweak = new List<PlannedTweak>();
        // Entries are grouped by owning tweak ID, with "?" as the key when an operation has none.
        // A key that doesn't parse or isn't in the catalogue still produces a row, named by its
        // raw key.
        foreach (var group in candidates.GroupBy(static e => e.Operation.TweakId ?? "?", StringComparer.Ordinal))
        {
            ITweak? tweak = TweakId.TryParse(group.Key, out var id) ? Find(id) : null;
            var name = tweak?.Name ?? group.Key;
            var changes = new List<PlannedChange>();

            // Freshest first within a target chain, so undoing several tweaks lands back on the original.
            foreach (var entry in group.OrderByDescending(static x => x.Order))
            {
                // A kind with no registered handler, or a spec that fails to deserialize, lands
                // here. Both are reported as MadeByNewerVersion.
                if (!TryDecode(entry.Entry, out var handler, out var spec))
                {
                    skipped.Add(new SkippedItem(group.Key, name, SkipReason.MadeByNewerVersion,
                        Loc.T("Made by a newer version of Combo's Tweaks – open that version to undo it.")));
                    continue;
                }

                // The check runs against the journal's own recorded target, so a damaged or edited
                // backup cannot steer a revert onto an arbitrary setting.
                if (!IsRevertAllowed(entry.Entry, spec))
                {
                    _log.Error($"Refused journal entry {entry.Id}: target {entry.Entry.Target} is not on the allowlist.");
                    skipped.Add(new SkippedItem(group.Key, name, SkipReason.TargetNotAllowed,
                        Loc.T("This backup entry points at a setting Combo's Tweaks never changes, so it was ignored.")));
                    continue;
                }

                // A per-user entry can only be undone from the account that made it. It is refused
                // if the session reports a user mismatch, or if the recorded SID differs from the
                // current one by ordinal comparison.
                if (spec.IsPerUser)
                {
                    if (system.Session.UserMismatch ||
                        !string.Equals(entry.Entry.UserSid, _d.CurrentUserSid, StringComparison.Ordinal))
                    {
                        skipped.Add(new SkippedItem(group.Key, name, SkipReason.OtherAccount,
                            Loc.T("This was changed for a different Windows account. Sign in as that account and run Combo's Tweaks to undo it.")));
                        continue;
                    }
                }

                // The entry is added to the out list in the same newest-first order the plan rows
                // use, which is the order the caller receives.
                entries.Add(entry);
                changes.Add(new PlannedChange(spec.Kind, spec.TargetKey, handler.DescribeTarget(spec),
                    handler.DescribeDesired(spec), handler.DescribeOriginal(entry.Entry.Original)));

                // Drift is compared against what we applied, and only the freshest entry of a chain knows that
                // (undoing tweak B under still-applied tweak A must not flag A's value as "moved on").
                if (IsTopOfStack(entry, journal) && handler.IsDrifted(spec, entry.Entry.Original, _d.Reader))
                {
                    drifted.Add(new DriftItem(group.Key, name, handler.DescribeTarget(spec),
                        handler.DescribeDesired(spec), handler.DescribeOriginal(entry.Entry.Original)));
                }
            }

            // A tweak whose entries were all skipped produces no plan row, only its skip rows.
            if (changes.Count > 0)
            {
                // A tweak that no longer exists in the catalogue still gets a plan row, with
                // default ID, Safe risk, Situational impact and no restart.
                perTweak.Add(new PlannedTweak(tweak?.Id ?? default, name, tweak?.EffectiveRisk(system) ?? Risk.Safe,
                    tweak?.Impact ?? Impact.Situational, tweak?.Restart ?? RestartKind.None, null, Array.Empty<SideEffect>(),
                    changes, null, TweakWarnings.None, null, tweak?.ShortDescription, Technical: tweak?.Details.WhatItChanges));
            }
        }

        // Always answer for the named tweak; a list-wide undo with nothing left says so once.
        if (perTweak.Count == 0 && skipped.Count == 0)
        {
            // This is reached only when nothing was planned and nothing was skipped. A named tweak
            // reports under its ID, and its catalogue name falls back to the ID. Other scopes
            // report under "all", named by the request's Source or "Undo everything".
            var label = tweakId ?? "all";
            var name = tweakId is not null ? Find(request.Tweak!.Value)?.Name ?? label : request.Source ?? Loc.T("Undo everything");
            skipped.Add(new SkippedItem(label, name, SkipReason.NothingToUndo, Loc.T("Nothing to undo.")));
        }

        // A tweak can add the same skip reason once per entry. Three entries that all fail
        // decoding collapse to one row per (Id, Reason) pair.
        var distinctSkipped = skipped.DistinctBy(static x => (x.Id, x.Reason)).ToList();
        return new ChangePlan(PlanKind.Revert, request, perTweak, distinctSkipped, drifted, null, null);
    }

    /// <summary>
    /// An entry is on top when no other outstanding entry, from any tweak, on exactly the same
    /// target (ordinal) compares greater. If A then B wrote the same key, B is on top and A is not,
    /// even when undoing both.
    /// </summary>
    private static bool IsTopOfStack(EntryRef entry, JournalIndex journal)
        => !journal.Outstanding(null).Any(o =>
            string.Equals(o.Entry.Target, entry.Entry.Target, StringComparison.Ordinal) && EntryRef.Compare(o, entry) > 0);

    /// <summary>
    /// All three gates must pass. The decoded spec must point at the same target the entry
    /// recorded, the target must not be on the forbidden list, and at least one allowlist pattern
    /// must match it. An empty allowlist refuses every entry.
    /// </summary>
    private bool IsRevertAllowed(JournalEntry entry, ChangeSpec spec)
    {
        if (!string.Equals(spec.TargetKey, entry.Target, StringComparison.Ordinal))
        {
            return false;
        }

        if (ForbiddenTargets.IsForbidden(entry.Target))
        {
            return false;
        }

        return _revertAllowlist.Any(p => p.Matches(entry.Target));
    }

    // ------------------------------------------------------------------ Journal access

    private JournalIndex LoadReadOnly()
    {
        // With an untrusted data directory, planning works from an empty journal, so revert plans
        // show nothing to undo and exclusive-group checks see nothing applied.
        if (!DataDirectory.CheckTrust().Trusted)
        {
            return new JournalIndex(new JournalLoadResult(Array.Empty<JournalFile>(), Array.Empty<WinPath>()));
        }

        return new JournalIndex(_d.Journal.LoadAll());
    }

    /// <summary>
    /// An injected data directory wins; otherwise the shared TrustedDataDirectory instance is used.
    /// </summary>
    private IDataDirectory DataDirectory => _d.DataDirectory ?? TrustedDataDirectory.Instance;

    // ---- Lookup helpers ---------------------------------------------------

    private static IChangeHandler HandlerFor(ChangeSpec spec)
        => ChangeHandlers.All.TryGetValue(spec.Kind, out var h)
            ? h
            : throw new InvalidOperationException($"No handler for change kind '{spec.Kind}'.");

    /// <summary>
    /// Returns false rather than throwing for an unknown kind or the listed parse-type exceptions.
    /// Any other exception type still propagates to the caller.
    /// </summary>
    private static bool TryDecode(JournalEntry entry, out IChangeHandler handler, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ChangeSpec? spec)
    {
        spec = null;
        if (!ChangeHandlers.All.TryGetValue(entry.Kind, out handler!))
        {
            return false;
        }

        try
        {
            spec = handler.DeserializeSpec(entry.Spec);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException or NullReferenceException or KeyNotFoundException or ArgumentException)
        {
            return false; // The record is damaged; never guess what it meant.
        }
    }

// ------------------------------------------------------------------ Execute

    public async Task<EngineRunResult> ExecuteAsync(ChangePlan plan, ExecuteOptions options,
        IProgress<EngineProgress>? progress, CancellationToken cancellationToken)
    {
        // The checks run in a fixed order: argument validation, a writable engine, the lock, then
        // the journal. A read-only engine throws, while a held lock is a Busy refusal.
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(options);
        var writer = _d.Writer ?? throw new InvalidOperationException("This engine is read-only (scan / dry run).");

        // The lock is released when the method returns. Because the apply or revert branch is
        // awaited inside, the lock covers the whole run.
        using var writeLock = _d.Lock.TryAcquire();
        if (writeLock is null)
        {
            return EngineRunResult.Refused(EngineRunStatus.Busy, Loc.T("Another Combo's Tweaks operation is running. Try again when it has finished."));
        }

        // Take the system snapshot, and refuse to go on if the data directory is untrusted.
        var system = _d.System();
        var warnings = new List<string>();
        var journal = LoadForWrite(warnings);
        // Trust is checked after LoadForWrite so that any warning it produced can become the
        // refusal message; otherwise a generic message is used.
        if (!DataDirectory.CheckTrust().Trusted)
        {
            return EngineRunResult.Refused(EngineRunStatus.BackupFailed, warnings.FirstOrDefault() ??
                Loc.T("The Combo's Tweaks data folder isn't safe to use, so nothing was changed."));
        }

        // Transient holds left by a crashed run are not real settings: give them back before working out
        // what actually exists now (otherwise a skipped service would look Automatic and get recorded).
        RestoreTransients(journal, writer, warnings);

        // Dispatch is on the runtime type of the plan's request. A request of any other type
        // throws after the lock and journal have been taken.
        return plan.Request switch
        {
            ApplyRequest apply => await ExecuteApplyAsync(apply, options, system, journal, writer, warnings, progress, cancellationToken).ConfigureAwait(false),
            RevertRequest revert => await ExecuteRevertAsync(revert, options, system, journal, writer, warnings, progress, cancellationToken).ConfigureAwait(false),
            _ => throw new ArgumentException("Unknown plan request.", nameof(plan)),
        };
    }

    private async Task<bool> DnsPostCheckAsync(List<Captured> captured, CancellationToken ct)
    {
        // With no DNS check service, or no DNS server changes among the captured specs, the
        // post-check passes without network calls.
        var changes = captured.Select(static c => c.Spec).OfType<DnsServersChange>().ToList();
        var checks = _d.DnsChecks;
        if (checks is null || changes.Count == 0)
        {
            return true;
        }

        // Every server string that parses as an IP address must answer, and the first silent one
        // fails the check. Unparseable strings and null server lists are skipped. The general
        // resolver test runs only after all servers pass.
        foreach (var server in changes.Where(static c => c.Servers is not null).SelectMany(static c => c.Servers!))
        {
            if (System.Net.IPAddress.TryParse(server, out var ip) && !await checks.ServerAnswersAsync(ip, ct).ConfigureAwait(false))
            {
                return false;
            }
        }

        return await checks.ResolverWorksAsync(ct).ConfigureAwait(false);
    }

    private (TweakOutcome Outcome, bool NeedsAttention, JournalOperation? Op) ApplyOne(ITweak tweak,
        List<Captured> captured, IMachineWriter writer)
    {
        var op = new JournalOperation
        {
            Id = Guid.NewGuid().ToString("N"),
            Type = OperationType.Apply,
            TweakId = tweak.Id.Value,
            DefinitionVersion = tweak.DefinitionVersion,
            State = OperationState.Pending,
            StartedUtc = _d.Time.GetUtcNow(),
        };

        // Entries mirror captured by index with 1-based Seq, so op.Entries[i] always pairs with
        // captured[i] in the apply loop below.
        for (var i = 0; i < captured.Count; i++)
        {
            var c = captured[i];
            op.Entries.Add(new JournalEntry
            {
                Seq = i + 1,
                Kind = c.Spec.Kind,
                Target = c.Spec.TargetKey,
                Spec = c.Handler.SerializeSpec(c.Spec),
                Original = c.Original,
                State = EntryState.Pending,
                UserSid = c.Spec.IsPerUser ? _d.CurrentUserSid : null,
            });
        }

        // Back up the boot configuration before any tweak that writes to it.
        if (!_bcdExported && captured.Any(static c => c.Spec is BcdElementChange))
        {
            // The file name comes from the current UTC time in invariant culture, so it doesn't
            // depend on the user's locale.
            var path = _d.Journal.Paths.Backups.Append(string.Create(
                CultureInfo.InvariantCulture, $"bcd-{_d.Time.GetUtcNow():yyyyMMdd-HHmmss}.bcd"));
            try
            {
                // The export runs at most once per engine instance and before any journal write.
                // If it fails, the tweak fails with no operation recorded and nothing changed.
                writer.Boot.ExportStore(path.Value);
                _bcdExported = true;
                _log.Info($"Boot configuration exported to {path.Name}.");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.Error($"Boot configuration export failed: {ex.Message}");
                return (new TweakOutcome(tweak.Id.Value, tweak.Name, OutcomeKind.Failed,
                    Loc.T("Your boot settings couldn't be backed up first, so nothing was changed.")), false, null);
            }
        }

        JournalFile file;
        try
        {
            // The operation is saved as Pending before any machine write. A crash after this point
            // leaves a record that startup can resolve.
            file = EnsureSession();
            file.Document.Operations.Add(op);
            SaveJournal(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The failed operation is removed from the in-memory session document so later saves
            // don't write it.
            _session?.Document.Operations.Remove(op);
            _log.Error($"Backup save failed before applying {tweak.Id}: {ex.Message}");
            return (new TweakOutcome(tweak.Id.Value, tweak.Name, OutcomeKind.Failed,
                Loc.T("The backup could not be saved, so nothing was changed.")), true, null);
        }

        var saving = false;
        try
        {
            for (var i = 0; i < captured.Count; i++)
            {
                var c = captured[i];
                // An entry is marked Applied and saved before its value is verified. If the check
                // then fails, the journal already lists the write, and the rollback below can find
                // it.
                ApplyChange(c.Handler, c.Spec, op.Entries[i], writer);
                op.Entries[i].State = EntryState.Applied;
                // saving brackets each SaveJournal so the catch can tell a failed save after a
                // successful write from a failed write or a value that didn't stick.
                saving = true;
                SaveJournal(file);
                saving = false;

                // A write that doesn't stick is a failure, not a success.
                if (!c.Handler.IsApplied(c.Spec, _d.Reader))
                {
                    throw new InvalidOperationException(
                        Loc.T($"{c.Handler.DescribeTarget(c.Spec)} didn't take the new value."));
                }
            }

            // Completed is saved only after every change has been written and verified.
            op.State = OperationState.Completed;
            saving = true;
            SaveJournal(file);
            saving = false;
            _log.Info($"Applied {tweak.Id} ({captured.Count} change(s)).");
            return (new TweakOutcome(tweak.Id.Value, tweak.Name, OutcomeKind.Applied), false, op);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Every recorded entry is put back, and the journal has to agree with what actually happened:
            // a backup that still claims the tweak is applied would be a trap on the next session.
            var journalConsistent = saving && ex is IOException or UnauthorizedAccessException;
            _log.Warn($"Apply of {tweak.Id} failed, rolling back: {ex.Message}");
            // Rollback gets the handlers in the same index order as the entries. If Rollback
            // reports failure, the operation is marked RollbackFailed and the outcome becomes
            // NeedsAttention.
            var needsAttention = !Rollback(op, captured.Select(static c => c.Handler).ToList(), writer, false);
            op.State = needsAttention ? OperationState.RollbackFailed : OperationState.RolledBack;
            // This is a best-effort save of the final state. Any failure is left to TrySave and
            // not rethrown here.
            TrySave(file, null);

            var msg = needsAttention
                ? Loc.T($"Couldn't apply this and some settings could not be put back. Check 'Needs attention'. ({ex.Message})")
                : Loc.T($"Couldn't apply this, so it was put back: {ex.Message}");
            return (new TweakOutcome(tweak.Id.Value, tweak.Name,
                needsAttention ? OutcomeKind.NeedsAttention : OutcomeKind.Failed, msg),
                journalConsistent, op);
        }
    }
}
