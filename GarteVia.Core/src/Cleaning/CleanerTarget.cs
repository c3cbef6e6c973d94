/*
 * Turns a supplied set of cleanup roots into a one-shot action. Planning scans the verified roots
 * to report their total size and file count, and execution cleans them and builds a localized
 * summary. Each phase calls the roots delegate again, re-runs guard verification and rechecks the
 * pending-restart block, so execution does not depend on planning having run first.
 */
using GarteVia.Core.Actions;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Localization;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Cleaning;

/// <summary>
/// One cleanable thing: a set of roots that pass the path guard and are then
/// scanned for the plan and cleaned on execution. Targets can be blocked while
/// a restart is pending.
/// </summary>
public sealed class CleanerTarget(
    string id,
    string name,
    string description,
    Risk risk,
    bool perUser,
    Func<IReadOnlyList<WinPath>> roots,
    CleanerServices services,
    bool blockWhileRestartPending = false,
    string? note = null) : IOneShotAction
{
    public string Id => id;
    public string Name => name;
    public string Description => description;
    public string? Note => note;
    public Risk Risk => risk;
    public bool PerUser => perUser;

    public Applicability IsApplicable(SystemInfo system) => Applicability.Yes;

    public Task<ActionPlan> PlanAsync(CancellationToken cancellationToken)
    {
        // The restart check comes before root verification, so a pending restart wins over any
        // guard rejection note.
        if (blockWhileRestartPending && services.Servicing.RebootPending)
            return Task.FromResult(new ActionPlan(
                Id, Name,
                Bytes: null, Count: null,
                Locations: [],
                Blocker: Loc.T("An installer is waiting for a restart – restart first, then clean.")));

        var (allowed, notes) = Verified();
        // When no root passes, the first guard rejection becomes the blocker. If every root was
        // simply absent, no notes are added and the generic message is used instead.
        if (allowed.Count == 0)
            return Task.FromResult(new ActionPlan(
                Id, Name,
                Bytes: null,
                Count: null,
                Locations: [],
                Blocker: notes.FirstOrDefault() ?? Loc.T("Nothing found to clean on this PC.")));

        // Scans run over resolved folders, which Verified deduplicates, so two roots that resolve
        // to the same folder are counted once.
        var total = allowed.Aggregate(CleanTotals.Zero, (t, r) => t.Add(services.Walker.Scan(r)));

        var operations = new List<string>();
        operations.AddRange(allowed.Select(r => r.Value));

        return Task.FromResult(new ActionPlan(
            Id, Name,
            Bytes: total.Bytes,
            Count: total.Files,
            Locations: operations.AsReadOnly(),
            Blocker: null));
    }

    public Task<ActionOutcome> ExecuteAsync(CancellationToken cancellationToken)
    {
        // Checked again here: with a restart pending, nothing is deleted.
        if (blockWhileRestartPending && services.Servicing.RebootPending)
            return Task.FromResult(new ActionOutcome(false,
                Loc.T("An installer is waiting for a restart – nothing was removed.")));

        // Notes are ignored here, so rejected roots are skipped silently. If no root passes, the
        // outcome is still a success that reports zero removed.
        var (allowed, _) = Verified();

        var removed = CleanTotals.Zero;
        foreach (var root in allowed)
        {
            // Cancellation is checked only between roots: a root already being cleaned finishes,
            // and earlier removals stay done.
            cancellationToken.ThrowIfCancellationRequested();
            removed = removed.Add(services.Walker.Clean(root));
        }

        // Loc.T picks the singular or plural text from the count, so one file of 2048 bytes reads
        // "Removed 1 file, 2 KB."
        var result = Loc.T(removed.Files, $"Removed {removed.Files} file, {Bytes.Format(removed.Bytes)}.",
                             $"Removed {removed.Files} files, {Bytes.Format(removed.Bytes)}.");
        // Extra sentences are added only for nonzero counts, which keeps the summary short in the
        // common case.
        if (removed.InUse > 0)
            result += " " + Loc.T($"{removed.InUse} in use were left alone.");
        if (removed.SkippedRecent > 0)
            result += " " + Loc.T($"{removed.SkippedRecent} changed in the last 24 hours were kept.");

        return Task.FromResult(new ActionOutcome(true, result));
    }

    private (List<WinPath> Allowed, List<string> Notes) Verified()
    {
        var allowed = new List<WinPath>();
        var notes = new List<string>();
        foreach (var path in roots())
        {
            // A path that isn't there is nothing to report — there's no entry.
            if (services.Files.GetEntry(path) is null) continue;

            // The guard returns a resolved folder or null with a verdict. Duplicates are detected
            // on the resolved folder, not on the input path.
            var (folder, verdict) = services.Guard.Check(path);
            if (folder is { } resolved)
            {
                if (!allowed.Contains(resolved)) allowed.Add(resolved);
                continue;
            }

            notes.Add(Loc.T($"{path} can't be cleaned: {verdict}."));
        }
        return (allowed, notes);
    }
}
