using GarteVia.Core.Journal;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Engine;

public sealed partial class TweakEngine
{
    /// <summary>
    /// Undoes what the request covers, newest change first, so a chain of changes to one value lands
    /// back on the original. The revert operation names every entry it covers and is saved before
    /// anything is put back, so an interrupted undo can be finished at the next start.
    /// </summary>
    private async Task<EngineRunResult> ExecuteRevertAsync(RevertRequest request, ExecuteOptions options, SystemInfo system,
        JournalIndex journal, IMachineWriter writer, List<string> warnings, IProgress<EngineProgress>? progress,
        CancellationToken ct)
    {
        if (!system.Session.IsElevated) { return EngineRunResult.Refused(EngineRunStatus.NotElevated, Loc.T($"{ProductInfo.Name} needs to run as administrator to change system settings.")); }

        // Planned again under the lock, so the entries undone are the ones on disk now.
        var plan = PlanRevertCore(request, system, journal, out var entries);
        var outcomes = plan.Skipped.Select(s => new TweakOutcome(s.Id, s.Name, OutcomeKind.Skipped, s.Text)).ToList();
        if (plan.IsEmpty)
        {
            return new EngineRunResult(EngineRunStatus.NothingToDo, outcomes, false, warnings);
        }

        // One tweak's own undo asks nothing; a list names where it came from; a backup or
        // everything shows the plan.
        ConfirmationRequest? question = request.Scope switch
        {
            RevertScope.Tweak => null,
            RevertScope.TweakList => new UndoTweaksConfirmation(request.Source ?? Loc.T("Undo"), plan.Tweaks.Select(t => t.Name).ToList()),
            _ => new PlanPreviewConfirmation(plan),
        };
        if (question is not null && !await AskAsync(question, ct).ConfigureAwait(false))
        {
            _log.Info("Undo cancelled at confirmation; nothing was changed.");
            return new EngineRunResult(EngineRunStatus.Cancelled, outcomes, false, warnings);
        }

        // Values changed outside the app are kept unless the caller or the user says otherwise.
        var restoreChanged = options.RestoreChanged
            || (plan.Drift.Count > 0 && await AskAsync(new RevertConflictConfirmation(plan.Drift), ct).ConfigureAwait(false));

        if (!await RestorePointGateAsync(system, forRevert: true, hasHigh: false, writer, warnings, ct).ConfigureAwait(false))
        {
            return new EngineRunResult(EngineRunStatus.Cancelled, outcomes, false, warnings);
        }

        var op = new JournalOperation
        {
            Id = Guid.NewGuid().ToString("N"),
            Type = OperationType.Revert,
            TweakId = request.Scope == RevertScope.Tweak ? request.Tweak?.Value : null,
            State = OperationState.Pending,
            StartedUtc = _d.Time.GetUtcNow(),
            Reverts = entries.Select(static e => e.Id).ToList(),
        };
        JournalFile file;
        try
        {
            file = EnsureSession();
            file.Document.Operations.Add(op);
            SaveJournal(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _session?.Document.Operations.Remove(op);
            _log.Error($"Backup save failed before undoing: {ex.Message}");
            return EngineRunResult.Refused(EngineRunStatus.BackupFailed, Loc.T("The backup could not be saved, so nothing was changed."));
        }

        // Per tweak, a failed entry outranks a kept newer value, which outranks reverted.
        var results = new Dictionary<string, OutcomeKind>(StringComparer.Ordinal);
        var reasons = new Dictionary<string, string>(StringComparer.Ordinal);
        var stopped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var journalOk = true;
        var ordered = entries.OrderByDescending(static e => e.Order).ToList();
        for (var i = 0; i < ordered.Count; i++)
        {
            var id = ordered[i].Operation.TweakId ?? "?";
            progress?.Report(new EngineProgress(Loc.T($"Undoing {Loc.T(TweakDisplayName(ordered[i].Operation.TweakId))}"), i, ordered.Count));
            var kind = RevertEntry(ordered[i], writer, restoreChanged, stopped, ref journalOk, reason => reasons[id] = reason);
            if (!results.TryGetValue(id, out var was) || was == OutcomeKind.Reverted || kind == OutcomeKind.RevertFailed)
            {
                results[id] = kind;
            }
        }

        RemoveEmptyCreatedKeys(journal, results.Keys, writer);
        var restartNeeded = false;
        foreach (var (id, kind) in results)
        {
            var tweak = TweakId.TryParse(id, out var tweakId) ? Find(tweakId) : null;
            RunPostActions(tweak, writer, warnings);
            restartNeeded |= kind == OutcomeKind.Reverted && tweak?.Restart == RestartKind.Restart;
            outcomes.Add(new TweakOutcome(id, tweak?.Name ?? id, kind, reasons.GetValueOrDefault(id)));
        }

        op.State = results.ContainsValue(OutcomeKind.RevertFailed) ? OperationState.Failed : OperationState.Completed;
        if (!TrySave(file, null) || !journalOk)
        {
            warnings.Add(Loc.T("The backup file couldn't be updated (is the disk full?)."));
        }

        progress?.Report(new EngineProgress(Loc.T("Done"), ordered.Count, ordered.Count));
        return new EngineRunResult(outcomes.All(static o => o.Kind == OutcomeKind.Reverted)
            ? EngineRunStatus.Completed : EngineRunStatus.CompletedWithIssues, outcomes, restartNeeded, warnings);
    }
}
