/*
 * Streams per-tweak scan results, decides whether work may go ahead without a restore point, and
 * runs one-shot cleanup actions behind the same checks used for tweaks. RunActionsAsync refuses
 * early on risk, busy lock, data-folder trust, Safe Mode, elevation and pending recovery, then
 * plans every action, asks once for the whole batch, passes the restore-point gate, and executes
 * the actions in order. Each action is written to the journal as Pending and saved before it runs,
 * then marked Completed or Failed. The restore-point gate records success in _restorePointSettled,
 * so once a point has been created, later calls return true without asking.
 */
using System.Runtime.CompilerServices;
using GarteVia.Core.Actions;
using GarteVia.Core.Journal;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Engine;

/// <summary>
/// Scans the PC and applies / reverts tweaks. Both levels can do so;
/// Core never elevates — needing more than the process has is a typed
/// refusal (<see cref="EngineRunStatus.NotElevated"/>).
/// </summary>
public sealed partial class TweakEngine
{
    /// <summary>
    /// Streams scan changes as each tweak reaches its final result.
    /// </summary>
    public async IAsyncEnumerable<TweakStatusResult> StateOfStreamAsync(
        IReadOnlyList<TweakId> ids,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(ids);

        // The system snapshot and read-only index are taken once and shared by every tweak in the
        // list, so all results are computed against the same state.
        var system = _d.System();
        var index = LoadReadOnly();

        foreach (var id in ids)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Unknown ids are dropped silently, so the stream can be shorter than ids; results
            // keep the order of ids.
            var tweak = Find(id);
            if (tweak is null)
            {
                continue;
            }

            yield return await StateOfAsync(tweak, system, index, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Confirms an unavailable restore point.
    /// </summary>
    /// <param name="system">The current system model.</param>
    /// <param name="forRevert">Whether revert needs a point.</param>
    /// <param name="hasHigh">Whether the plan has higher-risk work.</param>
    /// <param name="writer">World-change writer.</param>
    /// <param name="warnings">The receiving warning list.</param>
    /// <param name="ct">Cancels confirmation.</param>
    /// <returns><see langword="true"/> when work may continue.</returns>
    private async Task<bool> RestorePointGateCoreAsync(
        SystemInfo system, bool forRevert, bool hasHigh,
        IMachineWriter writer, List<string> warnings, CancellationToken ct)
    {
        // Set further down once a restore point has actually been created on this engine.
        if (_restorePointSettled)
        {
            return true;
        }

        // Safe Mode can't create one, and no protection isn't an "error";
        // both are stated up front rather than surfaced as a failure.
        var availability = system.Boot.IsSafeMode
            ? RestorePointAvailability.NotAvailable
            : _d.RestorePoints.GetAvailability();
        // Null means a restore point was created; any text is the reason none was made and is
        // shown in the second confirmation below.
        string? skip;

        if (availability == RestorePointAvailability.Covered)
        {
            var answer = await _d.Confirmations.ConfirmAsync(
                new RestorePointUnavailableConfirmation(
                    Loc.T("System Protection (System Restore) is turned off on this PC."),
                    forRevert,
                    forRevert || !hasHigh,
                    CanEnableProtection: !forRevert),
                ct).ConfigureAwait(false);

            switch (answer.Choice)
            {
                case ConfirmationChoice.ContinueWithout:
                    // A revert, or a plan with no higher-risk work, may go on without a point;
                    // otherwise this choice ends the run.
                    return forRevert || !hasHigh
                        ? Settle(warnings, Loc.T("Continuing without a restore point."))
                        : false;

                // Only offered for apply: with forRevert true this case doesn't match and the
                // choice falls to default, which stops the work.
                case ConfirmationChoice.EnableProtectionAndCreate when !forRevert:
                    if (!_d.RestorePoints.TryEnableProtection())
                    {
                        // Breaking with skip set leads to the second confirmation below, where
                        // enabling protection is no longer offered.
                        skip = Loc.T("Windows didn't allow System Protection to be turned on.");
                        break;
                    }

                    _log.Info("System Protection turned on at the user's request.");
                    warnings.Add(Loc.T("System Protection was turned on for your system drive. Undo doesn't turn it off again."));
                    skip = await TryCreateRestorePointAsync(writer, ct, "Combo's Tweaks - before changes").ConfigureAwait(false);
                    break;

                // Any other answer, including cancelling, stops the work.
                default:
                    return false;
            }
        }
        else
        {
            // Safe Mode was mapped to NotAvailable above, so it reaches the last two messages and
            // is told apart from an unsupported edition here.
            skip = availability == RestorePointAvailability.Available
                ? await TryCreateRestorePointAsync(writer, ct, "Combo's Tweaks - before changes").ConfigureAwait(false)
                : availability == RestorePointAvailability.Disabled
                    ? Loc.T("System Restore is turned off by your organisation.")
                    : system.Boot.IsSafeMode
                        ? Loc.T("Restore points can't be created in Safe Mode.")
                        : Loc.T("System Restore isn't available on this edition of Windows.");
        }

        if (skip is null)
        {
            // Only a created point settles the gate; continuing without one leaves it unsettled.
            _restorePointSettled = true;
            return true;
        }

        _log.Warn("Restore point not created: " + skip);

        // A one-shot clean never demands one: the 99% doesn't know what
        // that is, so the offer is "don't make one", not "turn it on".
        var canProceed = forRevert || !hasHigh;
        var proceed = await _d.Confirmations.ConfirmAsync(
            new RestorePointUnavailableConfirmation(skip, forRevert, canProceed, CanEnableProtection: false),
            ct).ConfigureAwait(false);

        return proceed.Choice == ConfirmationChoice.ContinueWithout && canProceed
            ? Settle(warnings, Loc.T($"Continuing without a restore point: {skip}"))
            : false;
    }

    /// <summary>
    /// Runs explicit cleanup actions with the same safety gates as
    /// tweaks, then asks again before the World-Changing ones.
    /// </summary>
    /// <param name="actions">Selected registered actions.</param>
    /// <param name="automatic">Whether the run happens without confirmation.</param>
    /// <param name="cancellationToken">Cancels planning/execution.</param>
    /// <returns>The run result; nothing is changed before confirmation.</returns>
    public async Task<EngineRunResult> RunActionsAsync(
        IReadOnlyList<IOneShotAction> actions, bool automatic, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actions);

        if (automatic)
        {
            // Checked before the lock or any system access; the first non-Safe action is named in
            // the refusal and nothing runs.
            var unsafeOne = actions.FirstOrDefault(a => a.Risk != Risk.Safe);
            if (unsafeOne is not null)
            {
                return EngineRunResult.Refused(
                    EngineRunStatus.RiskNotAllowed,
                    Loc.T($"{unsafeOne.Name} isn't Safe, so it's never run automatically."));
            }
        }

        // A read-only engine has no writer, which is a programming error rather than a refusal.
        var writer = _d.Writer ?? throw new InvalidOperationException("This engine is read-only (scan / dry run).");
        // The lock is held until the method returns; a null gate means another operation holds it.
        using var gate = _d.Lock.TryAcquire();
        if (gate is null)
        {
            return EngineRunResult.Refused(
                EngineRunStatus.Busy,
                Loc.T("Another Combo's Tweaks operation is running. Try again when it has finished."));
        }

        var system = _d.System();
        var warnings = new List<string>();
        var index = LoadForWrite(warnings);

        // Loading the index may already have put the reason in warnings, so that text is preferred
        // over the generic one.
        if (DataDirectory.CheckTrust().Trusted is false)
        {
            return EngineRunResult.Refused(
                EngineRunStatus.BackupFailed,
                warnings.FirstOrDefault() ?? Loc.T("The Combo's Tweaks data folder isn't safe to use, so nothing was changed."));
        }

        if (system.Boot.IsSafeMode)
        {
            return EngineRunResult.Refused(EngineRunStatus.SafeMode, Loc.T("Windows is in Safe Mode. Cleaning isn't available in Safe Mode."));
        }

        if (!system.Session.IsElevated)
        {
            return EngineRunResult.Refused(EngineRunStatus.NotElevated, Loc.T("Combo's Tweaks needs to run as administrator."));
        }

        // A non-null blocker means earlier work still needs recovery, so no action is run.
        var blocker = ApplyBlocker(system, index);
        if (blocker is not null)
        {
            return EngineRunResult.Refused(EngineRunStatus.RecoveryPending, blocker);
        }

        var outcomes = new List<TweakOutcome>();
        var ready = new List<(IOneShotAction Action, ActionPlan Plan)>();
        foreach (var action in actions)
        {
            // Per-action blockers skip only that action; the rest of the batch still plans.
            var actionBlocker = ActionBlocker(action, system);
            if (actionBlocker is not null)
            {
                outcomes.Add(new TweakOutcome(
                    action.Id, action.Name, OutcomeKind.Skipped, actionBlocker));
                continue;
            }

            // Planning changes nothing; an action whose plan has no work is reported as skipped
            // with its own reason if it gives one.
            var plan = await action.PlanAsync(cancellationToken).ConfigureAwait(false);
            if (!plan.HasWork)
            {
                outcomes.Add(new TweakOutcome(
                    action.Id,
                    action.Name,
                    OutcomeKind.Skipped,
                    plan.Blocker ?? Loc.T("Nothing to remove.")));
                continue;
            }

            ready.Add((action, plan));
        }

        // Skipped outcomes are still returned so the caller can show why nothing ran.
        if (ready.Count == 0)
        {
            return new EngineRunResult(EngineRunStatus.NothingToDo, outcomes, false, warnings);
        }

        // One confirmation covers every ready plan; automatic runs skip it, since only Safe
        // actions got this far.
        if (!automatic && !await AskAsync(
            new OneShotActionConfirmation([.. ready.Select(r => r.Plan)]),
            cancellationToken).ConfigureAwait(false))
        {
            _log.Info("One-way actions cancelled at confirmation; nothing was changed.");
            return new EngineRunResult(EngineRunStatus.Cancelled, outcomes, false, warnings);
        }

        // With forRevert false and hasHigh false, the user may always continue without a restore
        // point. Automatic runs skip this gate too.
        if (!automatic && !await RestorePointGateAsync(
            system, forRevert: false, hasHigh: false, writer, warnings, cancellationToken).ConfigureAwait(false))
        {
            return new EngineRunResult(EngineRunStatus.Cancelled, outcomes, false, warnings);
        }

        foreach (var (action, plan) in ready)
        {
            // Cancellation between actions leaves earlier actions done and recorded in the
            // journal.
            cancellationToken.ThrowIfCancellationRequested();
            var journalFile = EnsureSession();
            var operation = new JournalOperation
            {
                Id = Guid.NewGuid().ToString("N"),
                Type = OperationType.Action,
                TweakId = action.Id,
                State = OperationState.Pending,
                StartedUtc = _d.Time.GetUtcNow(),
            };

            // The Pending record is saved before the action runs, so an interrupted run leaves a
            // trace in the journal.
            journalFile.Document.Operations.Add(operation);
            if (!TrySave(journalFile, warnings))
            {
                // A failed save withdraws the record and ends the whole batch; later ready actions
                // are neither run nor listed in outcomes.
                journalFile.Document.Operations.Remove(operation);
                outcomes.Add(new TweakOutcome(
                    action.Id,
                    action.Name,
                    OutcomeKind.Failed,
                    Loc.T("The backup file couldn't be saved, so nothing was removed.")));
                return new EngineRunResult(EngineRunStatus.BackupFailed, outcomes, false, warnings);
            }

            ActionOutcome result;
            try
            {
                result = await action.ExecuteAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _log.Error(action.Id + " failed: " + exception.Message);
                result = new ActionOutcome(false, Loc.T("Something went wrong; details are in the log."));
            }

            operation.State = result.Success ? OperationState.Completed : OperationState.Failed;
            // The result of this second save is not checked; the action has already run.
            TrySave(journalFile, warnings);
            _log.Info(action.Id + ": " + result.Summary);
            outcomes.Add(new TweakOutcome(
                action.Id, action.Name, result.Success ? OutcomeKind.Applied : OutcomeKind.Failed, result.Summary));
        }

        // Completed needs every outcome to be Applied, including those skipped in planning.
        // Example: one action skipped with "Nothing to remove" and two applied gives
        // CompletedWithIssues.
        return new EngineRunResult(
            outcomes.All(o => o.Kind == OutcomeKind.Applied) ? EngineRunStatus.Completed : EngineRunStatus.CompletedWithIssues,
            outcomes, false, warnings);
    }
}
