using GarteVia.Core.Engine;
using GarteVia.Core.Localization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GarteVia.Presentation.Services;

/// <summary>
/// Presents the engine's two outcome shapes on ONE surface (the in-app <see
/// cref="IToastService"/>). Both the Tweaks and the undo flows run the SAME
/// engine transaction and receive the same <see cref="EngineRunResult"/>, so
/// both present through this single mapping.
/// </summary>
public sealed partial class ResultPresenter : ObservableObject
{
    private IToastService toasts;

    public ResultPresenter(IToastService toasts) => this.toasts = toasts;

    /// <summary>
    /// Fires once after every OUTCOME is shown, so the page can refresh its
    /// on-disk status (a tweak just turned on should light its badge at once).
    /// </summary>
    public event EventHandler? Shown;

    /// <summary>
    /// A restart request reads better as a plain alert than as a tweak
    /// summary: it is an instruction, not an outcome.
    /// </summary>
    public void Notify(ToastKind kind, string title, string message)
    {
        toasts.Show(kind, title, message);
        Shown?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Both outcome kinds raise <see cref="Shown"/>: a restart request
    /// changes nothing on disk, so the page's on-disk refresh is a no-op.
    /// </summary>
    public void Show(RestartResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        switch (result.Status)
        {
            case RestartStatus.Restarting:
                Notify(ToastKind.Info, Loc.T("Restarting"), result.Message);
                break;
            case RestartStatus.Busy:
                Notify(ToastKind.Error, Loc.T("Not restarted"), result.Message);
                break;
            case RestartStatus.Failed:
                Notify(ToastKind.Warning, Loc.T("Not restarted"), result.Message);
                break;
            default:
                // Statuses with no toast still raise Shown here, because the other cases raise it
                // through Notify, so every call signals exactly once.
                Shown?.Invoke(this, EventArgs.Empty);
                break;
        }
    }

    /// <summary>
    /// Latches RestartNeeded and signals <see cref="Shown"/>, but shows NO
    /// toast.
    /// </summary>
    public void Record(EngineRunResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // The flag only ever accumulates here, so a later run that needs no restart cannot clear
        // an earlier request.
        RestartNeeded |= result.RestartNeeded;
        Shown?.Invoke(this, EventArgs.Empty);
    }

    [ObservableProperty]
    public partial bool RestartNeeded { get; private set; }

    /// <summary>
    /// Signals <see cref="Shown"/> exactly once however
    /// <see cref="ShowCore"/> exits, so an early exit cannot strand watchers.
    /// </summary>
    public void Show(EngineRunResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        try
        {
            ShowCore(result);
        }
        finally
        {
            // This runs even when ShowCore throws; watchers still refresh, and the exception still
            // reaches the caller.
            Shown?.Invoke(this, EventArgs.Empty);
        }
    }

    private void ShowCore(EngineRunResult result)
    {
        // The flag is latched before any toast is shown, so a failing toast service cannot lose
        // the restart request.
        RestartNeeded |= result.RestartNeeded;
        int done = result.Outcomes.Count(o => o.Kind == OutcomeKind.Applied);
        int undone = result.Outcomes.Count(o => o.Kind == OutcomeKind.Reverted);
        // Partial results (needing attention, not completely undone) count as failures and outrank
        // skipped notes in the summary below.
        List<TweakOutcome> failed = result.Outcomes.Where(o => o.Kind is OutcomeKind.Failed
            or OutcomeKind.NeedsAttention or OutcomeKind.RevertFailed).ToList();
        List<TweakOutcome> skipped = result.Outcomes.Where(o => o.Kind is OutcomeKind.Skipped
            or OutcomeKind.NotSupported or OutcomeKind.KeptNewerValue).ToList();
        switch (result.Status)
        {
            case EngineRunStatus.Cancelled:
                toasts.Show(ToastKind.Info, Loc.T("Cancelled"),
                    done == 0 ? Loc.T("Nothing was changed.") : Loc.T(done, $"{done} tweak was applied before you cancelled.", $"{done} tweaks were applied before you cancelled."));
                break;
            case EngineRunStatus.NothingToDo:
                toasts.Show(ToastKind.Info, Loc.T("Nothing to change"),
                    (skipped.FirstOrDefault()?.Detail ?? result.Outcomes.FirstOrDefault()?.Detail ?? Loc.T("Everything is already set.")));
                break;
            case EngineRunStatus.Busy:
            case EngineRunStatus.SafeMode:
            case EngineRunStatus.NotElevated:
            case EngineRunStatus.RecoveryPending:
            case EngineRunStatus.ServerEdition:
            case EngineRunStatus.RiskNotAllowed:
                // Only the first warning is shown for these statuses; the rest are not toasted.
                toasts.Show(ToastKind.Warning, Loc.T("Not changed"), result.Warnings.FirstOrDefault() ?? Loc.T("This can't be done right now."));
                break;
            case EngineRunStatus.BackupFailed:
                toasts.Show(ToastKind.Error, Loc.T("Stopped: backup couldn't be saved"),
                    Loc.T("Nothing more was changed. Check that your system drive has free space. Details are in the logs folder."));
                break;
            default:
                if (failed.Count > 0)
                {
                    // Only the first failure gets a toast, so three failures still produce a
                    // single warning naming one tweak.
                    var first = failed[0];
                    toasts.Show(ToastKind.Warning, Loc.T($"{Loc.T(first.Name)}: didn't work"),
                        first.Detail ?? Loc.T("See the logs folder for details."));
                }
                else if (skipped.Count > 0)
                {
                    toasts.Show(ToastKind.Warning, Loc.T("Done, with notes"),
                        string.Join(" ", skipped.Take(2).Select(n => Loc.T(n.Name) + ": " + n.Detail)));
                }
                else
                {
                    // The undone count is used only when nothing was applied, so a mixed run
                    // reports just the applied count.
                    string what = done == 0
                        ? Loc.T(undone, $"{undone} tweak undone.", $"{undone} tweaks undone.")
                        : Loc.T(done, $"{done} tweak applied.", $"{done} tweaks applied.");
                    toasts.Show(ToastKind.Success, Loc.T("Done"), result.RestartNeeded
                        ? what + " " + Loc.T("Restart your PC to finish.")
                        : what);
                }
                // Each warning gets its own toast after the summary, but only in this branch; the
                // other statuses never list them all.
                foreach (string warning in result.Warnings)
                    toasts.Show(ToastKind.Warning, Loc.T("Note"), warning);
                break;
        }
    }
}
