/*
 * View models for the startup programs page, for the rows of a timer sleep test, and for
 * selectable timer presets. The startup page reads the startup list on a background worker under a
 * read deadline and rebuilds its rows. It gives each row ToggleAsync as its callback. A toggle
 * turns the row into a StartupToggle option, runs it as a plan through the card store and engine,
 * then reloads the list. SleepRowViewModel formats one measurement or its absence.
 * TimerPresetViewModel passes check requests to a selector and is checked only through SetChecked.
 */
using System.Collections.ObjectModel;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Engine;
using GarteVia.Core.Licensing;
using GarteVia.Core.Localization;
using GarteVia.Core.Startup;
using GarteVia.Core.Timing;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Presentation.Cards;
using GarteVia.Presentation.Services;
using GarteVia.Presentation.Upgrade;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>The Startup page: what starts with Windows, with a switch per program.</summary>
public sealed partial class StartupAppsViewModel : PageViewModel
{
    /// <summary>
    /// Every toggle targets this one tweak; which program to change and how travels in the option
    /// string keyed by it.
    /// </summary>
    private static readonly TweakId Id = AppTweaks.StartupApps.Id;

    private readonly TweakEngine engine;
    private readonly TweakCardStore cards;
    private readonly ISystemSnapshot system;
    private readonly IStartupFiles files;
    private readonly IKnownFolders folders;
    private readonly TimeProvider time;
    /// <summary>
    /// Created on the first read of Lock and reused after that.
    /// </summary>
    private PlanLock? _lock;

    public StartupAppsViewModel(
        TweakEngine engine,
        TweakCardStore cards,
        ISystemSnapshot system,
        IStartupFiles files,
        IKnownFolders folders,
        TimeProvider time)
    {
        this.engine = engine;
        this.cards = cards;
        this.system = system;
        this.files = files;
        this.folders = folders;
        this.time = time;
    }

    public PlanLock Lock => _lock ??= new(cards, PlanFeature.Autoruns,
        Loc.T("Seeing what starts with Windows is free, and turning a program back on always works."));

    public override string Key => "startup";
    public override string Title => Loc.T("Startup apps");
    public override string Icon => "power";
    public override bool ShowInSidebar => false;
    public override string Subtitle => Loc.T("Programs that start with Windows.");

    public string Intro => Loc.T("Programs that start when you sign in. Turning one off only stops it starting by itself; Undo turns it back on. Store apps are managed in Windows Settings › Apps › Startup.");

    public ObservableCollection<StartupRowViewModel> Items { get; } = [];

    [ObservableProperty]
    public partial string Summary { get; private set; } = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RefreshCommand))]
    public partial bool IsLoading { get; private set; }

    /// <summary>Getting Windows ready and how long it stayed unresponsive.</summary>
    public BootTimeViewModel? BootTime { get; init; }

    public override Task OnShownAsync() =>
        Task.WhenAll(LoadAsync(), BootTime?.LoadAsync() ?? Task.CompletedTask);

    /// <summary>Switches a program on or off: plans a change and makes it. Flipping a switch is
    /// the confirmation, and Undo turns it back.</summary>
    private async Task ToggleAsync(StartupRowViewModel row)
    {
        // Rows that cannot be toggled are ignored: no plan runs and the list is not reloaded.
        if (!row.CanToggle)
        {
            return;
        }

        // Turning a program off needs the plan; seeing the list and turning one back on stay free.
        if (row.IsOn && Lock.IsLocked)
        {
            // The lock stops only turning a program off (IsOn true); a row that is off goes on to
            // the plan even while locked.
            cards.RequestUpgrade(Lock.Tier);
            return;
        }

        // Enable is the inverse of the current state, so a row that is on asks to be disabled. The
        // timestamp is the current UTC time from the injected TimeProvider, converted to a Windows
        // file time.
        string option = new StartupToggle(row.Item.ApprovalKey.ToString(), row.Item.ApprovalValue, Enable: !row.IsOn, At: time.GetUtcNow().ToFileTime()).ToOption();
        // The request names only the startup tweak and maps it to the option. RunPlanAsync gets
        // the caption and a delegate that plans the change with the token it supplies.
        await cards.RunPlanAsync(
            row.IsOn ? Loc.T($"Turning off {row.Name} at startup")
                     : Loc.T($"Turning on {row.Name} at startup"),
            ct => engine.PlanApplyAsync(new ApplyRequest([Id], null, new Dictionary<TweakId, string> { [Id] = option }), ct));
        // The list is read back from the system instead of flipping the row locally, so the switch
        // shows the state after the plan ran.
        await LoadAsync();
    }

    private bool CanRefresh() => !IsLoading;

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private Task RefreshAsync() => LoadAsync();

    /// <summary>Both places a program starts from, read on a worker behind the read deadline.</summary>
    private async Task LoadAsync()
    {
        // A call made while a load is running returns at once, so overlapping shows or refreshes
        // never build the list twice. RefreshCommand is also disabled through CanRefresh.
        if (IsLoading)
        {
            return;
        }

        IsLoading = true;
        Summary = Loc.T("Loading…");
        try
        {
            // The user-mismatch flag is read here before the worker starts and is passed into the
            // list call.
            bool mismatch = system.Current.Session.UserMismatch;
            IReadOnlyList<StartupItem> items = await Background.RunAsync(
                "Reading startup apps", () => StartupApps.List(engine.Machine, files, folders, mismatch),
                Background.ReadTimeout);
            // Rows are cleared and rebuilt only after the read succeeds; on timeout the previous
            // rows stay and only the summary changes.
            Items.Clear();
            foreach (StartupItem item in items)
            {
                Items.Add(new StartupRowViewModel(item, ToggleAsync));
            }

            int on = Items.Count(i => i.IsOn);
            // Example: 7 rows with 3 of them on give "3 of 7 start with Windows."; an empty list
            // gets its own message instead.
            Summary = Items.Count == 0 ? Loc.T("No startup programs found.") : Loc.T($"{on} of {Items.Count} start with Windows.");
        }
        catch (TimeoutException)
        {
            Summary = Background.TimeoutText(Loc.T("Reading the startup list"), Background.ReadTimeout);
        }
        finally
        {
            // Runs on success, on timeout and on any other exception, so the refresh command is
            // always enabled again.
            IsLoading = false;
        }
    }
}

/// <summary>One tested timer value in the results list.</summary>
public sealed partial class SleepRowViewModel : ObservableObject
{
    public SleepRowViewModel(double ms)
    {
        Ms = ms;
        Resolution = TrayHoldCommand.Ms(ms) + " ms";
        Sleep = "–";
        Delta = "–";
        Detail = Loc.T("Not tested yet.");
    }

    /// <summary>The value this row tested.</summary>
    public double Ms { get; }
    public string Resolution { get; }

    /// <summary>The average measured sleep for this value - the centre column.</summary>
    [ObservableProperty]
    public partial string Sleep { get; private set; }

    /// <summary>How far the average sleep lands from 1 ms.</summary>
    [ObservableProperty]
    public partial string Delta { get; private set; }

    /// <summary>How much the round trip varied, and what Windows said it was using.</summary>
    [ObservableProperty]
    public partial string Detail { get; private set; }

    [ObservableProperty]
    public partial bool IsTesting { get; internal set; }

    /// <summary>On the value Windows turned out to use.</summary>
    [ObservableProperty]
    public partial bool IsBest { get; internal set; }

    [ObservableProperty]
    public partial bool HasResult { get; private set; }

    /// <summary>
    /// A null row means Windows did not accept the value: the text shows that and HasResult is
    /// false. Otherwise the average and jitter print with four decimals in invariant culture.
    /// </summary>
    internal void Show(TuneRow? row)
    {
        IsTesting = false;
        if (row is null)
        {
            Sleep = Loc.T("Not accepted");
            Delta = "–";
            Detail = Loc.T("Windows didn't accept this value.");
            HasResult = false;
            return;
        }

        Sleep = row.AverageMs.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture);
        // Absolute distance from 1 ms: an average of 1.0523 gives 0.0523, and 0.9800 gives 0.0200.
        Delta = Math.Abs(row.AverageMs - 1).ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture);
        string jitter = row.JitterMs.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture);
        // ReportedMs may be absent; the detail then says nothing was reported.
        string reported = row.ReportedMs is { } r ? TimerResolutionInfo.Ms(r) : Loc.T("nothing");
        Detail = Loc.T($"Jitter {jitter} ms · Windows reported {reported}");
        HasResult = true;
    }

    /// <summary>
    /// Puts the row back in its untested state; unlike Show, it also clears IsBest.
    /// </summary>
    internal void Reset()
    {
        IsTesting = false;
        IsBest = false;
        HasResult = false;
        Sleep = "–";
        Delta = "–";
        Detail = Loc.T("Not tested yet.");
    }
}

/// <summary>One value that can be held on the timer.</summary>
public sealed partial class TimerPresetViewModel : ObservableObject
{
    private readonly Action<TimerPresetViewModel> _select;
    private bool _isChecked;

    internal TimerPresetViewModel(double ms, Action<TimerPresetViewModel> select)
    {
        Ms = ms;
        Label = TrayHoldCommand.Ms(ms) + " ms";
        _select = select;
    }

    public double Ms { get; }
    public string Label { get; }

    /// <summary>
    /// The setter never writes the field itself. It ignores false and repeated true, and otherwise
    /// only calls the selector. The checked state changes only through SetChecked, so unchecking a
    /// preset from the UI has no effect.
    /// </summary>
    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            if (value && !_isChecked)
            {
                _select(this);
            }
        }
    }

    /// <summary>
    /// Raises the IsChecked notification only when the value actually changes.
    /// </summary>
    internal void SetChecked(bool value) => SetProperty(ref _isChecked, value, nameof(IsChecked));

    [ObservableProperty]
    public partial bool IsRecommended { get; internal set; }

    [ObservableProperty]
    public partial bool IsHeld { get; internal set; }
}
