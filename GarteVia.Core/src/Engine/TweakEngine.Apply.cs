/*
 * Runs an apply pass: it refuses in safe mode, without elevation or while recovery is pending,
 * then plans the requested tweaks, asks for confirmation and passes the restore point gate before
 * anything is written. Each planned tweak is planned again, checked for DNS problems and applied
 * one at a time through the writer, and a DNS tweak that fails its after-check is rolled back at
 * once. Tweaks flagged for a keep-changes check wait for one 15-second confirmation and are undone
 * together if it isn't confirmed. Adapter changes are restarted at the end or deferred to the next
 * PC restart, and the final status reflects every outcome.
 */
using GarteVia.Core.Changes;
using GarteVia.Core.Journal;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Engine;

/// <summary>Plans and runs tweaks.</summary>
public sealed partial class TweakEngine
{
    /// <summary>Applies the selected tweaks after confirmation.</summary>
    private async Task<EngineRunResult> ExecuteApplyAsync(ApplyRequest request, ExecuteOptions options, SystemModel.SystemInfo system,
        JournalIndex journal, IMachineWriter writer, List<string> warnings, IProgress<EngineProgress>? progress,
        CancellationToken ct)
    {
        // The order of these checks decides the reported status when several apply: safe mode
        // comes before missing elevation, which comes before a pending recovery.
        if (system.Boot.IsSafeMode) { return EngineRunResult.Refused(EngineRunStatus.SafeMode, ApplyBlocker(system, journal)!); }
        if (!system.Session.IsElevated) { return EngineRunResult.Refused(EngineRunStatus.NotElevated, Loc.T("Combo's Tweaks needs to run as administrator to change system settings.")); }
        var blocker = ApplyBlocker(system, journal); if (blocker is not null) { return EngineRunResult.Refused(EngineRunStatus.RecoveryPending, blocker); }

        ChangePlan? plan = await PlanApplyCoreAsync(request, system, journal, ct).ConfigureAwait(false);
        // Tweaks skipped during planning become outcomes up front: AlreadySet maps to
        // AlreadyInState, and every other skip reason maps to NotSupported.
        var outcomes = plan.Skipped.Select(s => new TweakOutcome(s.Id, s.Name, s.Reason == SkipReason.AlreadySet ? OutcomeKind.AlreadyInState : OutcomeKind.NotSupported, s.Text)).ToList();
        if (plan.IsEmpty)
        {
            // ServerEdition is reported only when at least one tweak was skipped, every skip was
            // NotSupported and the system has a global blocker; an empty plan with no skips gives
            // NothingToDo.
            bool allUnsupported = plan.Skipped.Count > 0 && plan.Skipped.All(s => s.Reason == SkipReason.NotSupported);
            return new EngineRunResult(allUnsupported && system.GlobalBlocker(_options.AllowServerForContractTests) is not null
                ? EngineRunStatus.ServerEdition : EngineRunStatus.NothingToDo, outcomes, false, warnings);
        }

        // Confirmation, built from the plan rather than the UI's own best guess.
        if (!await ConfirmPlanAsync(plan, options.PreviewShown, ct).ConfigureAwait(false))
        {
            _log.Info("Apply cancelled at confirmation; nothing was changed.");
            return new EngineRunResult(EngineRunStatus.Cancelled, outcomes, false, warnings);
        }
        // Plan notes join the warnings only after confirmation, so a run cancelled at confirmation
        // doesn't carry them.
        warnings.AddRange(plan.Notes ?? Array.Empty<string>());

        // Tweaks that Find can't resolve are not counted as disruptive.
        var disruptive = plan.Tweaks.Where(t => Find(t.Id) is { Flags: var f } && f.HasFlag(TweakFlags.CausesNetworkInterruption)).ToList();
        bool restartAdaptersNow = false;
        if (disruptive.Count > 0)
        {
            var answer = await _d.Confirmations.ConfirmAsync(new NetworkInterruptionConfirmation(
                disruptive.Select(t => t.Name).ToList(), !system.Session.IsRemote), ct).ConfigureAwait(false);
            _log.Info($"Network interruption confirmation: {answer.Choice}.");
            // Any answer other than Confirm or ApplyAtNextRestart cancels. Adapters restart now
            // only for Confirm on a non-remote session, so a remote session always defers.
            if (answer.Choice is not ConfirmationChoice.Confirm and not ConfirmationChoice.ApplyAtNextRestart)
            { return new EngineRunResult(EngineRunStatus.Cancelled, outcomes, false, warnings); }
            restartAdaptersNow = answer.Choice == ConfirmationChoice.Confirm && !system.Session.IsRemote;
        }

        // The restore point gate runs after every prompt and before the first write, so a refusal
        // here cancels with nothing changed.
        if (!await RestorePointGateAsync(system, forRevert: false, hasHigh: plan.HasHighRisk, writer, warnings, ct).ConfigureAwait(false))
        { return new EngineRunResult(EngineRunStatus.Cancelled, outcomes, false, warnings); }

        EngineRunStatus status = EngineRunStatus.Completed;
        var adapterOps = new List<(ITweak Tweak, JournalOperation Op)>();
        var probation = new List<(ITweak Tweak, JournalOperation Op)>();
        bool restartNeeded = false;
        for (int i = 0; i < plan.Tweaks.Count; i++)
        {
            var planned = plan.Tweaks[i];
            if (ct.IsCancellationRequested)
            {
                // Cancellation is seen only between tweaks. With 5 planned tweaks and cancellation
                // seen at i=2, tweaks 2, 3 and 4 are marked Cancelled and tweaks 0 and 1 keep
                // their outcomes.
                outcomes.AddRange(plan.Tweaks.Skip(i).Select(t => new TweakOutcome(t.Id.Value, t.Name, OutcomeKind.Cancelled, Loc.T("Cancelled before this tweak started."))));
                status = EngineRunStatus.Cancelled; break;
            }
            progress?.Report(new EngineProgress(Loc.T($"Applying {Loc.T(planned.Name)}"), i, plan.Tweaks.Count));
            var tweak = Find(planned.Id)!;
            // Planning again just before the write lets a state that changed since the first plan
            // turn the tweak into a skip; the fresh captures feed the DNS checks and ApplyOne.
            var (_, skip, captures) = await PlanTweakAsync(tweak, system, ct, request.OptionFor(tweak.Id)).ConfigureAwait(false);
            if (skip is not null)
            {
                outcomes.Add(new TweakOutcome(skip.Id, skip.Name, skip.Reason == SkipReason.AlreadySet ? OutcomeKind.AlreadyInState : OutcomeKind.NotSupported, skip.Text));
                continue;
            }
            string? preCheckProblem = await CheckDnsServersAsync(captures!, ct).ConfigureAwait(false);
            if (preCheckProblem is not null)
            {
                outcomes.Add(new TweakOutcome(tweak.Id.Value, tweak.Name, OutcomeKind.Skipped, preCheckProblem));
                continue;
            }
            (TweakOutcome outcome, bool backupFailed, JournalOperation? operation) = ApplyOne(tweak, captures!, writer);
            if (outcome.Kind == OutcomeKind.Applied)
            {
                RunPostActions(tweak, writer, warnings);
                if (operation is not null && !await DnsPostCheckAsync(captures!, ct).ConfigureAwait(false))
                {
                    // Only entries that were actually applied are undone. Post actions run again
                    // afterwards, and the session is saved so the journal records the rolled-back
                    // state.
                    bool restored = Rollback(operation, operation.Entries.Select(e => ChangeHandlers.All[e.Kind]).ToList(), writer, onlyApplied: true);
                    operation.State = restored ? OperationState.RolledBack : OperationState.RollbackFailed;
                    RunPostActions(tweak, writer, warnings);
                    if (_session is not null) { TrySave(_session, warnings); }
                    _log.Warn($"{tweak.Id}: DNS check after switching failed; previous DNS restored.");
                    outcomes.Add(new TweakOutcome(tweak.Id.Value, tweak.Name,
                        restored ? OutcomeKind.RolledBack : OutcomeKind.RollbackFailed,
                        Loc.T("Websites couldn't be looked up with the new DNS servers, so your previous DNS was put back automatically.")));
                    continue;
                }
                // Operations containing an adapter change are collected for the single adapter
                // restart after the loop.
                if (operation is not null && operation.Entries.Any(e => TryDecode(e, out _, out var s) && s is IAdapterChange)) { adapterOps.Add((tweak, operation)); }

                // Flagged tweaks stay applied for now and are confirmed or undone together once
                // every tweak has run.
                if (operation is not null && tweak.Flags.HasFlag(TweakFlags.NeedsKeepChangesCheck))
                {
                    probation.Add((tweak, operation));
                }
            }
            outcomes.Add(outcome);
            // Only applied tweaks with RestartKind.Restart set the flag, and |= keeps it true once
            // set.
            restartNeeded |= outcome.Kind == OutcomeKind.Applied && tweak.Restart == RestartKind.Restart;
            if (backupFailed)
            {
                // The failing tweak's own outcome is already recorded; only the later tweaks are
                // marked Skipped. A failure at i=1 of 4 marks tweaks 2 and 3.
                outcomes.AddRange(plan.Tweaks.Skip(i + 1).Select(t => new TweakOutcome(t.Id.Value, t.Name, OutcomeKind.Skipped, Loc.T("Not started because the backup could not be saved."))));
                status = EngineRunStatus.BackupFailed;
                break;
            }
        }

        if (probation.Count > 0)
        {
            var keepAnswer = await _d.Confirmations.ConfirmAsync(new KeepChangesConfirmation(
                probation.Select(k => k.Tweak.Name).ToList(), TimeSpan.FromSeconds(15)), ct).ConfigureAwait(false);
            _log.Info($"Keep changes: {keepAnswer.Choice}.");
            // Any answer but Confirm undoes every probation tweak, replacing its earlier Applied
            // outcome with RolledBack or RollbackFailed.
            if (keepAnswer.Choice != ConfirmationChoice.Confirm)
            {
                foreach (var (tweak, op) in probation)
                {
                    bool ok = Rollback(op, op.Entries.Select(e => ChangeHandlers.All[e.Kind]).ToList(), writer, onlyApplied: true);
                    op.State = ok ? OperationState.RolledBack : OperationState.RollbackFailed;
                    outcomes.RemoveAll(o => o.Id == tweak.Id.Value);
                    outcomes.Add(new TweakOutcome(tweak.Id.Value, tweak.Name, ok ? OutcomeKind.RolledBack : OutcomeKind.RollbackFailed,
                        Loc.T("Undone because the change wasn't confirmed within 15 seconds.")));
                }
                if (_session is not null) { TrySave(_session, warnings); }
            }
        }

        if (adapterOps.Count > 0)
        {
            if (restartAdaptersNow)
            {
                progress?.Report(new EngineProgress(Loc.T("Restarting the network adapter (your internet drops for a few seconds)"), plan.Tweaks.Count, plan.Tweaks.Count));
                RestartAdaptersWithRollback(adapterOps, writer, outcomes, warnings);
            }
            else
            {
                // Deferred adapter changes count as needing a restart, so the result reports one
                // even if no tweak asked for it.
                restartNeeded = true;
                warnings.Add(Loc.T("The network changes are saved and take effect the next time you restart your PC."));
            }
        }

        progress?.Report(new EngineProgress(Loc.T("Done"), plan.Tweaks.Count, plan.Tweaks.Count));
        // A Completed run becomes CompletedWithIssues if any outcome is something other than
        // Applied or AlreadyInState, for example one rolled-back DNS tweak. Cancelled and
        // BackupFailed statuses are kept unchanged.
        if (status == EngineRunStatus.Completed && outcomes.Any(o => o.Kind is not (OutcomeKind.Applied or OutcomeKind.AlreadyInState)))
        { status = EngineRunStatus.CompletedWithIssues; }
        return new EngineRunResult(status, outcomes, restartNeeded, warnings);
    }
}
