using System.Collections.ObjectModel;
using GarteVia.Core.Actions;
using GarteVia.Core.Engine;
using GarteVia.Core.Licensing;
using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Cards;
using GarteVia.Presentation.Services;
using GarteVia.Presentation.Upgrade;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// The optimise-now page: lists the drives that actually fragment/trim, says when Windows last optimised each one and when we
/// did, and offers "Optimise this drive" on the drive the user picks. It is an <see cref="ObservableObject"/> rather than a
/// <see cref="CardListViewModel{T,TKey}"/> — no per-row click, just a selection and a button. Optimising sits behind a plan
/// lock: the page is shown in full, but the button stays off while the lock is in force.
/// </summary>
public sealed partial class OptimiseDrivesViewModel : ObservableObject, ILoadsWhenShown
{
    private readonly TweakCardStore _cards;
    private readonly IDriveTools _tools;
    private readonly DriveOptimisationHistory _history;
    private readonly TimeProvider _time;
    private PlanLock? _lock;

    public OptimiseDrivesViewModel(TweakCardStore cards, IDriveTools tools, DriveOptimisationHistory history, TimeProvider time)
    {
        _cards = cards;
        _tools = tools;
        _history = history;
        _time = time;
        Drives = [];
        Status = Loc.T("Reading your drives…");
    }

    /// <summary>The drive-optimise lock.</summary>
    public PlanLock Lock => _lock ??= CreateLock();

    /// <summary>
    /// Built on first use of Lock, so it is created only when something binds or checks it.
    /// </summary>
    private PlanLock CreateLock()
    {
        PlanLock planLock = new(_cards, PlanFeature.DriveOptimise,
            Loc.T("Windows still optimises your drives by itself about once a week."));
        // Raised when the plan lock changes, so the button follows the lock without the page being
        // reloaded.
        planLock.Changed += (_, _) => OptimiseCommand.NotifyCanExecuteChanged();
        return planLock;
    }

    /// <summary>One line on what this page does and how much to expect from it.</summary>
    public string Explanation => Loc.T("Windows already optimises your drives weekly, so this usually changes little. SSDs get TRIM in seconds; hard drives are defragmented, which can take a while.");

    public ObservableCollection<DriveRowViewModel> Drives { get; }

    /// <summary>The drive the "Optimise" button acts on; set by picking a row, cleared when that drive drops off the list.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(OptimiseCommand)), NotifyPropertyChangedFor(nameof(OptimiseText))]
    public partial DriveRowViewModel? SelectedDrive { get; set; }

    /// <summary>Names the drive the button will act on: "Optimise drive D:".</summary>
    public string OptimiseText => SelectedDrive is { } drive ? Loc.T($"Optimise drive {drive.Drive.Letter}:") : Loc.T("Optimise drive");

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(OptimiseCommand)), NotifyCanExecuteChangedFor(nameof(RefreshCommand))]
    public partial bool IsLoading { get; private set; }

    [ObservableProperty]
    public partial string Status { get; private set; }

    /// <summary>Called when this page is opened.</summary>
    public Task LoadAsync() => IsLoading ? Task.CompletedTask : ReadAsync();

    /// <summary>
    /// Refresh is off while a read runs, so two reads never overlap and clear the list under each
    /// other.
    /// </summary>
    private bool CanRefresh() => !IsLoading;
    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private Task RefreshAsync() => ReadAsync();

    /// <summary>
    /// Reading Lock here creates it, which wires up its Changed handler.
    /// </summary>
    private bool CanOptimise() => !IsLoading && SelectedDrive is not null && !Lock.IsLocked;

    [RelayCommand(CanExecute = nameof(CanOptimise))]
    private async Task OptimiseAsync()
    {
        // Read once before the await, so a selection change mid-run can't switch the drive being
        // optimised.
        var drive = SelectedDrive?.Drive;
        if (drive is null) return;

        var outcome = await _cards.RunActionsAsync([new OptimiseDriveAction(_tools, drive, _history, _time)],
            Loc.T($"Optimising drive {drive.Letter}:"));
        // A null outcome leaves the status unchanged; otherwise every action's detail is joined
        // with spaces.
        if (outcome is not null) Status = string.Join(" ", outcome.Outcomes.Select(o => o.Detail));

        // Re-read, keeping the outcome as the status: the drive now says it was last optimised by Combo's Tweaks.
        await ReadAsync(keepStatus: true);
    }

    private async Task ReadAsync(bool keepStatus = false)
    {
        IsLoading = true;
        // Kept by letter, not by row: the rows are rebuilt on every read, so the old object would
        // never match again.
        string? selected = SelectedDrive?.Drive.Letter;

        try
        {
            // Reads history and drives off the UI thread; the collection itself is changed only
            // after the await, back on the calling context.
            List<DriveRowViewModel> rows = await Background.RunAsync("Reading your drives", () =>
            {
                IReadOnlyDictionary<string, DateTimeOffset> ours = _history.Load();
                return _tools.ListDrives()
                    .Select(d => new DriveRowViewModel(d, _tools.WindowsLastRun(d),
                        ours.TryGetValue(d.Letter, out var at) ? at : null, _time.LocalTimeZone))
                    .ToList();
            }, Background.ReadTimeout);

            // Cleared only once the read has succeeded, so a timeout or error leaves the previous
            // list on screen.
            Drives.Clear();
            foreach (DriveRowViewModel row in rows)
            {
                Drives.Add(row);
            }

            // Falls back to the first drive when the old one is gone, and to null on an empty
            // list, which turns the button off.
            SelectedDrive = Drives.FirstOrDefault(d => d.Drive.Letter == selected) ?? Drives.FirstOrDefault();

            // After an optimise the outcome text stays; a plain load or refresh overwrites it,
            // clearing it when drives were found.
            if (!keepStatus)
            {
                Status = Drives.Count == 0 ? Loc.T("No fixed NTFS or ReFS drives with a letter were found.") : string.Empty;
            }
        }
        catch (TimeoutException)
        {
            Status = Background.TimeoutText(Loc.T("Reading your drives"), Background.ReadTimeout);
        }
        catch (InvalidOperationException e)
        {
            // Only this exception type and timeouts become status text; anything else still
            // propagates after IsLoading is reset.
            Status = e.Message;
        }
        finally { IsLoading = false; }
    }
}
