/*
 * View-model for the Backups & Fixes page. It reads the engine's change report and recovery state
 * on a background task and turns them into display rows. It also runs undo-everything, resolves an
 * interrupted change and exports the report. The two child view-models, Library and Fixes, are
 * built in the constructor and own their sections; this class refreshes Library after its own
 * loads. A _shown flag, set in OnShownAsync and cleared in OnHidden, decides whether a card-store
 * Refreshed event reloads the page. HasApplied, RecoveryNeeded and RecoveryText are computed and
 * not notified by the generated setters, so LoadAsync raises their change notifications itself.
 */
using GarteVia.Core.Engine;
using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Cards;
using GarteVia.Presentation.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// Backups & Fixes page. The rows of the Fixes section are what's <see cref="TweaksInView"/>.
/// </summary>
public sealed partial class BackupsViewModel : PageViewModel
{
    private readonly TweakEngine _engine;
    private readonly TweakCardStore _cards;
    private readonly IFileSaver _saver;
    private readonly IToastService _toasts;
    /// <summary>
    /// Both holds are optional; when null, a finished undo-everything has nothing to release for
    /// them.
    /// </summary>
    private readonly Core.Timing.TimerHold? _timerHold;
    private readonly Core.Timing.ITrayHoldControl? _tray;

    /// <summary>
    /// Replaced wholesale by LoadAsync; setting Applied does not notify HasApplied, which LoadAsync
    /// raises separately.
    /// </summary>
    [ObservableProperty] public partial IReadOnlyList<ChangeRow> Applied { get; private set; } = [];
    [ObservableProperty] public partial IReadOnlyList<HistoryRow> History { get; private set; } = [];
    [ObservableProperty] public partial IReadOnlyList<string> NeedsAttention { get; private set; } = [];
    [ObservableProperty] public partial RecoveryReport? Recovery { get; private set; }
    [ObservableProperty] public partial string? DamagedBackups { get; private set; }
    [ObservableProperty] public partial bool IsLoading { get; private set; }

    public IReadOnlyList<PageTab> Tabs { get; } = [new("Backups", "archive-restore"), new("Fixes", "wrench")];

    /// <summary>The backups section's own view-model, giving it its own busy state.</summary>
    public BackupLibraryViewModel Library { get; }

    /// <summary>The Fixes section's own view-model.</summary>
    public FixesViewModel Fixes { get; }

    /// <summary>
    /// The generated SelectedTab setter also raises IsBackupsTab and IsFixesTab, which compare
    /// against the entries of Tabs.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBackupsTab), nameof(IsFixesTab))]
    private PageTab _selectedTab;

    public bool IsBackupsTab => SelectedTab == Tabs[0];

    public bool IsFixesTab => SelectedTab == Tabs[1];

    public override bool SelectTab(string key)
    {
        // An unknown key returns false and leaves the current tab selected.
        var tab = Tabs.FirstOrDefault(t => t.Key == key);
        if (tab is null) return false;

        SelectedTab = tab;
        return true;
    }

    public BackupsViewModel(TweakEngine engine, TweakCardStore cards, IFileSaver saver,
        IToastService toasts, Core.Timing.TimerHold? timerHold = null,
        Core.Timing.ITrayHoldControl? tray = null,
        IRestorePointCatalog? restorePoints = null,
        IDialogPresenter? dialogs = null,
        NetworkRepairViewModel? networkRepair = null)
    {
        Library = new BackupLibraryViewModel(engine, cards, restorePoints, dialogs);
        Fixes = new FixesViewModel(cards, engine) { NetworkRepair = networkRepair };
        // The page opens on the Backups tab.
        SelectedTab = Tabs[0];
        _timerHold = timerHold;
        _tray = tray;
        ArgumentNullException.ThrowIfNull(cards);
        _engine = engine;
        _cards = cards;
        _saver = saver;
        _toasts = toasts;
        // Any refresh of the store, wherever it came from, reloads this page while it is shown.
        cards.Refreshed += (_, _) => { if (_shown) LoadAsync(); };
    }

    public override string Key => "backups";

    /// <summary>
    /// Recomputed on every read from the Fixes rows, so it follows whatever Fixes currently lists.
    /// </summary>
    public override IReadOnlyList<TweakId> TweaksInView =>
        [.. Fixes.Rows.Select(r => r.Card.Id)];

    public override string Title => Loc.T("Backups & Fixes");

    public override string Subtitle => Loc.T("Undo any change, manage restore points, and put Windows features back.");

    public override string Icon => "archive-restore";

    public bool HasApplied => Applied.Count > 0;

    public bool RecoveryNeeded => Recovery?.IsNeeded ?? false;

    /// <summary>
    /// Item descriptions are joined with single spaces; without a needed recovery the text is
    /// empty.
    /// </summary>
    public string RecoveryText =>
        Recovery is { IsNeeded: true } r
            ? Loc.T($"An earlier change was interrupted (for example by a crash or power cut): {string.Join(" ", r.Items.Select(i => i.Description))}")
            : string.Empty;

    private bool _shown;

    public override async Task OnShownAsync()
    {
        // The flag is set before loading, so a store refresh arriving during the first load also
        // triggers a reload.
        _shown = true;
        await LoadAsync();
        await Library.RefreshAsync();
    }

    public override void OnHidden() => _shown = false;

    public async Task LoadAsync()
    {
        // The finally block clears the flag even when reading fails or times out.
        IsLoading = true;
        try
        {
            (ChangeReport report, RecoveryReport recovery) = await Background.RunAsync("Reading the backups",
                async ct =>
                {
                    // The report and the recovery state are read one after the other in a single
                    // background run, sharing its cancellation token.
                    var report = await _engine.BuildReportAsync(ct);
                    var recovery = await _engine.GetRecoveryStateAsync(ct);
                    return (report, recovery);
                });

            Applied = [.. report.Applied.Select(c => new ChangeRow(
                Local(c.When), Loc.T(c.Tweak), c.Setting, c.Original, c.New, c.Now))];
            // The history is reversed before mapping, so its last recorded entry is shown first.
            History = [.. report.History.AsEnumerable().Reverse().Select(h => new HistoryRow(Local(h.When), h.What, h.Result))];
            NeedsAttention = report.NeedsAttention;
            // A count of zero or less hides the message by leaving it null. The count is passed to
            // Loc.T together with the two texts.
            DamagedBackups = report.UnreadableBackups <= 0 ? null
                : Loc.T(report.UnreadableBackups,
                    $"{report.UnreadableBackups} backup file(s) couldn't be read. They were kept. Changes recorded only in them can't be undone here; use System Restore if needed.",
                    $"{report.UnreadableBackups} backup file(s) couldn't be read. They were kept. Changes recorded only in them can't be undone here; use System Restore if needed.");
            Recovery = recovery;
        }
        catch (TimeoutException)
        {
            _toasts.Show(ToastKind.Warning, Loc.T("Backups are taking long to read"), Background.TimeoutText(Loc.T("Reading the backups"), Background.ReadTimeout));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _toasts.Show(ToastKind.Error, Loc.T("Couldn't read the backups"), ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
        // These notifications run after the try block, so they are raised whether or not loading
        // succeeded.
        OnPropertyChanged(nameof(HasApplied));
        OnPropertyChanged(nameof(RecoveryNeeded));
        OnPropertyChanged(nameof(RecoveryText));
    }

    [RelayCommand]
    private async Task UndoEverythingAsync()
    {
        var done = await _cards.RunPlanAsync(Loc.T("Undo everything"),
            ct => _engine.PlanRevertAsync(RevertRequest.Everything, ct));

        // Once the undo has run, the timer hold and the tray hold are released as well.
        if (done is { Status: EngineRunStatus.Completed or EngineRunStatus.CompletedWithIssues or EngineRunStatus.NothingToDo })
        {
            // The hold is set to Off only when it is not already Off.
            if (_timerHold is { Level: not Core.Timing.TimerHoldLevel.Off }) _timerHold.Set(Core.Timing.TimerHoldLevel.Off);
            _tray?.Stop();
        }
        // Both sections are reloaded whatever the outcome of the run.
        await LoadAsync();
        await Library.RefreshAsync();
    }

    [RelayCommand]
    private Task RecoverUndoAsync() => RecoverAsync(RecoveryChoice.RestoreOriginal);

    [RelayCommand]
    private Task RecoverKeepAsync() => RecoverAsync(RecoveryChoice.KeepAsIs);

    private async Task RecoverAsync(RecoveryChoice choice)
    {
        var done = await _cards.RunAsync(Loc.T("Resolving the interrupted change"), ct => _engine.RecoverAsync(choice, ct));
        // A null result skips the toast and both refreshes.
        if (done is null) return;

        // Any status other than Completed shows a warning. Its text joins the warnings with the
        // outcome details, and a null detail adds an empty string.
        _toasts.Show(
            done.Status == EngineRunStatus.Completed ? ToastKind.Success : ToastKind.Warning,
            Loc.T("Recovery"),
            done.Status == EngineRunStatus.Completed
                ? Loc.T("The interrupted change was resolved.")
                : string.Join(" ", done.Warnings.Concat(done.Outcomes.Select(o => o.Detail ?? string.Empty))));

        // The store is refreshed first. Because its Refreshed event also calls LoadAsync while the
        // page is shown, the page can load twice here.
        await _cards.RefreshAsync();
        await LoadAsync();
    }

    [RelayCommand]
    private async Task ExportTextAsync() => await ExportAsync(html: false);

    [RelayCommand]
    private async Task ExportHtmlAsync() => await ExportAsync(html: true);

    private async Task ExportAsync(bool html)
    {
        try
        {
            var report = await Background.RunAsync("Building the report", ct => _engine.BuildReportAsync(ct));
            // The invariant culture keeps the stamp culture-independent. A report generated at
            // 14:05 gives a name ending in "-1405.txt" or "-1405.html".
            var stamp = report.Generated.ToString("yyyyMMdd-HHmm", System.Globalization.CultureInfo.InvariantCulture);
            var path = await _saver.SaveTextAsync(
                $"gartevia-report-{stamp}.{(html ? "html" : "txt")}",
                html ? Loc.T("Web page") + " (*.html)|*.html" : Loc.T("Text file") + " (*.txt)|*.txt",
                html ? report.ToHtml() : report.ToText());

            // A null path shows no toast.
            if (path is not null)
                _toasts.Show(ToastKind.Success, Loc.T("Report saved"), path);
        }
        catch (TimeoutException)
        {
            _toasts.Show(ToastKind.Warning, Loc.T("Backups are taking long to read"), Background.TimeoutText(Loc.T("Building the report"), Background.ReadTimeout));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _toasts.Show(ToastKind.Error, Loc.T("Couldn't save the report"), ex.Message);
        }
    }

    /// <summary>
    /// Converts to local time and formats with the current culture's short date and short time
    /// pattern ("g").
    /// </summary>
    private static string Local(DateTimeOffset when) => when.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);
}
