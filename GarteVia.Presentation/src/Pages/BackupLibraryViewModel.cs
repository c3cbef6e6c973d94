/*
 * Builds and manages the Backups page list, which merges Windows restore points from the catalog
 * with the app's own backup files from the engine into a single list sorted newest first.
 * RefreshAsync reloads both sources into the full list, and Filter derives the visible Rows from
 * it whenever the search text changes. The create, restore and delete commands share the IsBusy
 * flag, which disables them while one is running. Each command calls RefreshAsync when it finishes
 * and then writes its own outcome to Status, so that message replaces the counts the refresh just
 * wrote.
 */
using System.Runtime.InteropServices;
using GarteVia.Core;
using GarteVia.Core.Engine;
using GarteVia.Core.Localization;
using GarteVia.Presentation.Cards;
using GarteVia.Presentation.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Linq;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// Everything on the Backups page: the restore points Windows keeps (System Restore) and the
/// backup files Combo's Tweaks writes at every change. Both put the computer back; they do it in
/// different ways, and the page says which is which.
/// </summary>
public sealed partial class BackupLibraryViewModel : ObservableObject
{
    // Written on every restore point this app creates, so they can be told apart from the
    // ones Windows keeps.
    public const string ManualDescription = "Combo's Tweaks - manual restore point";

    private readonly TweakEngine _engine;
    private readonly TweakCardStore _cards;
    private readonly IRestorePointCatalog? _catalog;
    private readonly IDialogPresenter? _dialogs;
    /// <summary>
    /// The unfiltered, date-sorted list from the last successful refresh; Rows is always this list
    /// or a filtered subset of it, and deletion picks its rows from here.
    /// </summary>
    private IReadOnlyList<BackupRow> _all = [];

    public BackupLibraryViewModel(
        TweakEngine engine,
        TweakCardStore cards,
        IRestorePointCatalog? catalog,
        IDialogPresenter? dialogs)
    {
        // Only the engine is required; a null catalog or dialog presenter leaves restore points
        // unlisted and makes the restore and delete paths return early.
        ArgumentNullException.ThrowIfNull(engine);
        _engine = engine;
        _cards = cards;
        _catalog = catalog;
        _dialogs = dialogs;
    }

    public string Intro => Loc.T(
        "Restore points put back Windows' system files and settings from that date. Combo's Tweaks backups hold the original value of every setting it changed, so each change undoes exactly.");

    [ObservableProperty] public partial IReadOnlyList<BackupRow> Rows { get; private set; } = [];

    [ObservableProperty] public partial string SearchText { get; set; } = string.Empty;
    /// <summary>
    /// Every edit of the search box re-runs the filter against the full list, so no separate
    /// refresh is needed to narrow or widen the view.
    /// </summary>
    partial void OnSearchTextChanged(string value) => Filter();

    /// <summary>
    /// Changing IsBusy makes the four commands re-check their CanExecute, so their buttons grey out
    /// while work is running.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(
        nameof(CreateCommand), nameof(RestoreCommand), nameof(DeleteSelectedCommand), nameof(RefreshCommand))]
    public partial bool IsBusy { get; private set; }

    [ObservableProperty] public partial string Status { get; private set; } = string.Empty;

    private void Filter()
    {
        // The query and each field are passed through the same fold before an ordinal Contains, so
        // matching ignores whatever the fold normalises; an empty folded query shows every row.
        // For example, "restore" matches any row whose details contain "Windows restore point".
        var query = TweakSearch.Fold(SearchText);
        Rows = query.Length == 0
            ? _all
            : [.. _all.Where(r => TweakSearch.Fold(r.Name).Contains(query, StringComparison.Ordinal)
                || TweakSearch.Fold(r.Details).Contains(query, StringComparison.Ordinal)
                || TweakSearch.Fold(r.TypeText).Contains(query, StringComparison.Ordinal))];
    }

    private bool Idle() => !IsBusy;

    [RelayCommand(CanExecute = nameof(Idle))]
    public async Task RefreshAsync()
    {
        IsBusy = true;
        try
        {
            // Reading the restore points is a remote procedure call into the SR service; on a busy
            // PC it can take several seconds, and it must not run on the window thread.
            var read = await Background.RunAsync(
                "Reading restore points and backups",
                () =>
                {
                    string? error = null;
                    IReadOnlyList<RestorePointInfo> points = [];
                    try
                    {
                        // A missing catalog gives an empty list with no error, so only the app's
                        // backups appear.
                        points = _catalog?.List() ?? [];
                    }
                    catch (Exception ex) when (ex is InvalidOperationException
                        or UnauthorizedAccessException or COMException)
                    {
                        // Only these three exception types are caught; the message becomes the
                        // status line, while the app's backup files are still read and listed.
                        error = Loc.T($"Windows restore points couldn't be read: {ex.Message}");
                    }

                    return (points, _engine.ListBackups(), error);
                },
                Background.ReadTimeout);

            (IReadOnlyList<RestorePointInfo> points, IReadOnlyList<BackupFileInfo> backups, string? readError) = read;

            // Restore-point rows carry a Sequence and backup-file rows carry a SessionId; the
            // restore and delete code tells the two kinds apart by these fields.
            _all =
            [
                ..points.Select(p => new BackupRow
                {
                    Name = p.Description.Length == 0 ? Loc.T("(no name)") : p.Description,
                    CreatedUtc = p.CreatedUtc,
                    TypeText = p.Kind switch
                    {
                        RestorePointKind.GarteVia => ProductInfo.Name,
                        RestorePointKind.System => Loc.T("Automatic"),
                        _ => "Windows",
                    },
                    Details = Loc.T("Windows restore point"),
                    Sequence = p.Sequence,
                }),
                ..backups.Select(b => new BackupRow
                {
                    Name = BackupName(b.Tweaks),
                    CreatedUtc = b.CreatedUtc,
                    TypeText = "Combo's Tweaks",
                    Details = b.Outstanding == 0
                        ? Loc.T(
                            b.Changes,
                            $"Backup file · {b.Changes} change, undone",
                            $"Backup file · {b.Changes} changes, all undone")
                        : Loc.T(
                            b.Changes,
                            $"Backup file · {b.Changes} change, {b.Outstanding} can still be undone",
                            $"Backup file · {b.Changes} changes, {b.Outstanding} can still be undone"),
                    SessionId = b.SessionId,
                    CanDelete = b.CanDelete,
                }),
            ];
            // Sorting after the merge interleaves both kinds by creation time, newest first,
            // rather than showing one group after the other.
            _all = [.. _all.OrderByDescending(r => r.CreatedUtc)];
            Filter();

            // A read error takes the place of the summary counts, so the user sees why restore
            // points may be missing.
            Status = readError ?? Loc.T(
                $"{Loc.T(points.Count, $"{points.Count} restore point", $"{points.Count} restore points")}, {Loc.T(backups.Count, $"{backups.Count} Combo's Tweaks backup file", $"{backups.Count} Combo's Tweaks backup files")}.");
        }
        catch (TimeoutException)
        {
            // On timeout the full list and the rows keep their previous contents.
            Status = Background.TimeoutText(Loc.T("Reading restore points and backups"), Background.ReadTimeout);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private static string BackupName(IReadOnlyList<string> tweaks)
    {
        if (tweaks.Count == 0)
            return Loc.T("Combo's Tweaks backup");

        // Only the first three tweak names are shown and translated; with five tweaks A to E the
        // name becomes "A, B, C and 2 more".
        var names = string.Join(", ", tweaks.Take(3).Select(t => Loc.T(t)));
        return tweaks.Count <= 3 ? names : Loc.T($"{names} and {tweaks.Count - 3} more");
    }

    [RelayCommand(CanExecute = nameof(Idle))]
    private async Task CreateAsync()
    {
        IsBusy = true;
        // This status is set before the long call so the user sees progress; it is replaced after
        // the refresh below.
        Status = Loc.T("Creating a restore point… (this can take a minute)");
        string? error;
        try
        {
            error = await Background.RunAsync(
                "Creating a restore point",
                ct => _engine.CreateRestorePointNowAsync(ManualDescription, ct));
        }
        finally
        {
            // Busy is cleared before the refresh so that the refresh can set and clear the flag
            // itself.
            IsBusy = false;
        }

        // The refresh runs first because it writes its own counts to Status, and the outcome
        // message below must overwrite them.
        await RefreshAsync();
        Status = error is not null
            ? Loc.T($"No restore point was created: {error}")
            : Loc.T("Restore point created.");
    }

    // ---------------------------------------------------------------- go back

    [RelayCommand(CanExecute = nameof(Idle))]
    private async Task RestoreAsync(BackupRow row)
    {
        // Rows without a SessionId fall through to the restore-point path further down.
        if (row is null)
            return;

        // A Combo's Tweaks backup is undone through the same path as the cards, so the result
        // dialog is identical — it just covers every card at once.
        if (row.SessionId is not null)
        {
            // A null result is reported the same way as a cancellation, telling the user that
            // nothing was changed.
            var done = await _cards.RunPlanAsync(
                Loc.T("Restoring a Combo's Tweaks backup"),
                ct => _engine.PlanRevertAsync(RevertRequest.ForSession(row.SessionId), ct));

            // As with creating, the refresh comes before the outcome message so that the message
            // is what stays on screen.
            await RefreshAsync();
            Status = done?.Status switch
            {
                EngineRunStatus.Completed => Loc.T("Every change in that backup was undone."),
                EngineRunStatus.NothingToDo => Loc.T("Nothing in that backup is left to undo."),
                EngineRunStatus.Cancelled or null => Loc.T("Cancelled. Nothing was changed."),
                _ => Loc.T("Not everything could be undone. See the message."),
            };

            return;
        }

        // A row without a Sequence cannot be restored; without a catalog or dialog presenter the
        // restore is not offered at all.
        if (row.Sequence is not { } seq || _catalog is null || _dialogs is null)
            return;

        var answer = await _dialogs.ShowAsync(new DialogModel(
            Loc.T("Go back to this restore point?"),
            Loc.T(
                $"\"{row.Name}\" from {row.When}. Windows restarts and puts back system files, drivers, installed programs and settings as they were then. Your documents, pictures and other files aren't changed."),
            new[]
            {
                new DialogSection(
                    Loc.T("Before you continue"),
                    new[]
                    {
                        Loc.T("Save your work: the PC restarts straight away."),
                        Loc.T(
                            "Programs and drivers installed after this date are removed; you may need to reinstall them."),
                        Loc.T(
                            "System Restore can be undone: Windows makes a restore point first, and you can pick it in System Restore afterwards."),
                    }),
            },
            Loc.T("Restart and restore"),
            null,
            Loc.T("Cancel"),
            IsDanger: true), CancellationToken.None);

        // Any answer other than the primary button, including closing the dialog, is treated as a
        // cancel.
        if (answer.Button != DialogButton.Primary)
        {
            Status = Loc.T("Cancelled. Nothing was changed.");
            return;
        }

        IsBusy = true;
        try
        {
            var started = await Background.RunAsync(
                "Asking Windows to restore",
                () => _catalog.ScheduleRestore(seq),
                Background.ReadTimeout);

            // ScheduleRestore reports whether Windows accepted the point; a refusal stops here,
            // before any restart is requested.
            if (!started)
            {
                Status = Loc.T("Windows didn't accept the restore point. Try Windows' own System Restore (rstrui.exe).");
                return;
            }

            Status = Loc.T("Windows will go back to this restore point when the PC restarts.");

            // The restart is requested only after the restore has been scheduled, so Windows
            // applies it on the next boot.
            await Background.RunAsync("Restarting the PC", ct => _engine.RestartAsync(ct));
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ---------------------------------------------------------------- delete

    private bool CanDeleteSelected() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanDeleteSelected))]
    private async Task DeleteSelectedAsync()
    {
        // Restore points from System Restore and Combo's Tweaks backup files get picked up together:
        // one dialog, one list of what goes and what stays to finish reverting first.
        var picked = _all.Where(r => r.IsSelected).ToList();
        if (picked.Count == 0)
        {
            Status = Loc.T("Tick the rows you want to delete first.");
            return;
        }

        if (_dialogs is null)
            return;

        // Rows that cannot be deleted are listed in the dialog as kept and are skipped by the
        // deletion loop below.
        var unfinished = picked.Where(r => !r.CanDelete).ToList();
        var answer = await _dialogs.ShowAsync(new DialogModel(
            Loc.T(picked.Count, $"Delete {picked.Count} backup?", $"Delete {picked.Count} backups?"),
            Loc.T("Deleted restore points and backup files are gone for good."),
            new[]
            {
                new DialogSection(
                    Loc.T("Will be deleted"),
                    [.. picked.Where(r => r.CanDelete)
                        .Select(r => $"{r.Name} · {r.When} · {r.TypeText}")]),
                new DialogSection(
                    Loc.T("Kept (they still hold changes you can undo)"),
                    [.. unfinished.Select(r => $"{r.Name} · {r.When}")]),
            },
            Loc.T("Delete"),
            null,
            Loc.T("Cancel"),
            IsDanger: true), CancellationToken.None);

        if (answer.Button != DialogButton.Primary)
        {
            Status = Loc.T("Cancelled. Nothing was deleted.");
            return;
        }

        IsBusy = true;
        int deleted;
        try
        {
            // System Restore is a remote procedure call per point; a slow disk or a busy service
            // must not stall the window.
            deleted = await Background.RunAsync(
                "Deleting backups",
                () =>
                {
                    var n = 0;
                    foreach (var row in picked.Where(r => r.CanDelete))
                    {
                        bool ok;
                        if (row.Sequence is { } seq)
                        {
                            // With no catalog this counts as a failed deletion rather than
                            // throwing.
                            ok = _catalog?.Delete(seq) == true;
                        }
                        else
                        {
                            // A backup file counts as deleted only when the engine reports
                            // Deleted; any other result is counted as a failure.
                            ok = row.SessionId is { } id
                                && _engine.DeleteBackup(id) == BackupDeleteResult.Deleted;
                        }

                        // The tally counts successes only, so failures are reflected in the
                        // summary without stopping the loop.
                        n += ok ? 1 : 0;
                    }

                    return n;
                },
                Background.ReadTimeout);
        }
        catch (TimeoutException)
        {
            // After a timeout some deletions may already have happened, so the list is reloaded
            // before the timeout message is shown.
            await RefreshAsync();
            Status = Background.TimeoutText(Loc.T("Deleting backups"), Background.ReadTimeout);
            return;
        }
        finally
        {
            IsBusy = false;
        }

        await RefreshAsync();
        // The total is every ticked row, kept ones included; ticking four rows with one kept and
        // three deleted gives "Deleted 3 of 4." followed by the kept-file sentence.
        Status = Loc.T($"Deleted {deleted} of {picked.Count}.") +
                 (unfinished.Count == 0
                     ? string.Empty
                     : " " + Loc.T(
                         unfinished.Count,
                         $"{unfinished.Count} backup file was kept because it still holds changes you can undo.",
                         $"{unfinished.Count} backup files were kept because they still hold changes you can undo."));
    }
}
