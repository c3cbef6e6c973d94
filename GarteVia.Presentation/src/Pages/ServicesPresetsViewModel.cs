namespace GarteVia.Presentation.Pages;

using System.Collections.ObjectModel;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Engine;
using GarteVia.Core.Licensing;
using GarteVia.Core.Localization;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Presentation.Cards;
using GarteVia.Presentation.Services;
using GarteVia.Presentation.Upgrade;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// <summary>
/// The services pane: a Basic handful that's right for almost anyone (dimmed where the service does
/// nothing on this PC), or a Custom list where the person decides service by service.
/// </summary>
/// <remarks>
/// Two presets, not one. Basic is applied or it isn't; everything always matches it.
/// Custom keeps each tick per service, because ticking exactly what you care about is the whole point.
/// </remarks>
public sealed partial class ServicesPresetsViewModel : ObservableObject, ILoadsWhenShown
{
    private static readonly TweakId Id = DebloatTweaks.ServicesBasic.Id;

    private readonly TweakCardStore _cards;
    private readonly TweakEngine _engine;

    private bool _loaded;

    public ServicesPresetsViewModel(TweakCardStore cards, TweakEngine engine, SystemInfo system)
    {
        ArgumentNullException.ThrowIfNull(cards);
        ArgumentNullException.ThrowIfNull(system);

        _cards = cards;
        // The engine isn't null-checked here, so a null engine fails only at the first load or
        // apply.
        _engine = engine;
        IsLaptop = system.IsLaptopLike;

        var rows = new ObservableCollection<PresetServiceRow>();
        // Rows follow the catalog's order, and Basic's rows are the subset marked InBasic, so both
        // sections read from the same objects.
        foreach (var row in DebloatTweaks.ServicesBasic.Services.Select(s => new PresetServiceRow(s, this.IsLaptop)))
        {
            rows.Add(row);
        }
        Rows = rows;
        foreach (var row in Rows)
        {
            // A tick change in any row refreshes Custom's dots, count and apply state right away;
            // the handlers stay attached for the life of this view model.
            row.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(PresetServiceRow.IsChecked))
                {
                    OnCustomChanged();
                }
            };
        }

        BasicLock = new PlanLock(
            _cards,
            PlanFeature.ServicesBasic,
            Loc.T("Custom is part of Premium. Undo always works."));
        CustomLock = new PlanLock(
            _cards,
            PlanFeature.ServicesCustom,
            Loc.T("Basic is in your plan, and Undo always works."));

        // A plan change can lock or unlock either section, and a refresh can come from Backups &
        // Fixes while the page is shown.
        _cards.PlanChanged += (_, _) => UpdateFlags();
        _cards.Refreshed += (_, _) => OnCardsRefreshed();
        // This runs before any load, so both presets start inactive unless the card already
        // reports an undo.
        this.UpdateFlags();
    }

    /// <summary>The Basic section's plan state.</summary>
    public PlanLock BasicLock { get; }

    /// <summary>The Custom section's plan state.</summary>
    public PlanLock CustomLock { get; }

    /// <summary>
    /// The lock the footer follows: Basic's while Basic is locked, otherwise Custom's.
    /// </summary>
    public PlanLock Lock => BasicLock.IsLocked ? BasicLock : CustomLock;

    /// <summary>Apply Basic shows while it's free but not yet on, and hides once it's active or behind Premium.</summary>
    public bool ShowBasicApply => !this.IsBasicActive && !BasicLock.IsLocked;

    /// <summary>The lock badge shows only while Basic is locked and not yet applied.</summary>
    public bool ShowBasicUpgrade => !this.IsBasicActive && BasicLock.IsLocked;

    /// <summary>Apply Custom shows while it's free.</summary>
    public bool ShowCustomApply => !CustomLock.IsLocked;

    /// <summary>Whether this PC is a laptop or a notebook/tablet, which decides which services stay on for it.</summary>
    public bool IsLaptop { get; }

    /// <summary>What this card is for, and the one honest caveat up front: fewer processes isn't the point.</summary>
    public string Banner => Loc.T(
        "A lower process count doesn't make games faster by itself. We only change services that " +
        "do background work you don't need.");

    /// <summary>The guarantee, in plain words.</summary>
    public string Safety => Loc.T(
        "Windows Update, Security, networking, the Store, Bluetooth, Xbox and audio are never " +
        "touched, and Undo puts every service back exactly.");

    /// <summary>Every service in the Custom list, in display order. Bound by the Custom section.</summary>
    public ObservableCollection<PresetServiceRow> Rows { get; }

    /// <summary>The card this pane edits, which carries the engine's undo history.</summary>
    private TweakCardViewModel? Card => _cards.Cards.FirstOrDefault(c => c.Id == Id);

    /// <summary>What Basic is, dimmed on a laptop where two of its three rows do nothing.</summary>
    public string BasicDescription => Loc.T(IsLaptop
        ? "Switches off two services you almost certainly don't use: offline-map updates at every " +
            "start and the shop demo mode. Everything you use keeps working."
        : "Switches off three services you almost certainly don't use: offline-map updates at every start, " +
            "the shop demo mode and location (desktops rarely need it).");

    /// <summary>What Basic applies here: the fixed three on a desktop, the two that still load on a laptop.</summary>
    public System.Collections.Generic.IReadOnlyList<PresetServiceRow> BasicRows => Rows.Where(r => r.InBasic && r.AppliesHere).ToList();

    /// <summary>Basic's five dots.</summary>
    public System.Collections.Generic.IReadOnlyList<bool> BasicDots => Dots(Kept(BasicRows));

    /// <summary>How many dots Basic fills.</summary>
    public int BasicKept => Kept(BasicRows);

    /// <summary>Basic's trade-off, named and counted rather than scored.</summary>
    public string BasicKeptText => KeptText(Kept(BasicRows));

    /// <summary>Basic's usage colour, which names what it trades for.</summary>
    public string BasicUsage => Loc.T("Low");

    /// <summary>What Custom lets you choose.</summary>
    public string CustomDescription => Loc.T(
        "Pick exactly which services to switch off, including a few more optional ones. Each row " +
        "says what stops working and what we suggest.");

    /// <summary>The ticked rows that would actually change something.</summary>
    private IEnumerable<PresetServiceRow> Ticked => this.Rows.Where(r => r.IsChecked && r.CanTick);

    /// <summary>Custom's five dots, from the ticked rows that change something.</summary>
    public System.Collections.Generic.IReadOnlyList<bool> CustomDots => Dots(Kept(Ticked));

    /// <summary>How many dots Custom fills.</summary>
    public int CustomKept => Kept(Ticked);

    /// <summary>Custom's trade-off.</summary>
    public string CustomKeptText => KeptText(Kept(Ticked));

    /// <summary>Custom's usage label, in words.</summary>
    public string CustomUsage
    {
        get
        {
            var on = this.Ticked.Count();
            // The label turns Very low only when more services are ticked than Basic's tickable
            // rows on this PC; with the same count or fewer it stays Low.
            return on > this.BasicRows.Count(r => r.CanTick)
                ? Loc.T("Very low")
                : Loc.T("Low");
        }
    }

    /// <summary>How many services the Custom list would act on right now.</summary>
    public string CustomCountText => Loc.T(
        $"{this.Ticked.Count()} of {this.Rows.Count(r => r.CanTick)} ticked");

    /// <summary>The Custom button's label: Apply changes once Custom is the applied preset.</summary>
    public string ApplyCustomLabel => IsCustomActive ? Loc.T("Apply changes") : Loc.T("Apply Custom");

    /// <summary>
    /// The applied check, per section. The card's checkmark lights when either preset is on; each
    /// section has to show its own, so Custom does something even while Basic is the applied one.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsApplied), nameof(BasicState))]
    [NotifyCanExecuteChangedFor(nameof(ApplyBasicCommand), nameof(UndoCommand))]
    public partial bool IsBasicActive { get; private set; }

    /// <summary>
    /// The applied check, per section. The card's checkmark lights when either preset is on; each
    /// section has to show its own, so Custom does something even while Basic is the applied one.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsApplied), nameof(CustomState), nameof(ApplyCustomLabel))]
    [NotifyCanExecuteChangedFor(nameof(ApplyCustomCommand), nameof(UndoCommand))]
    public partial bool IsCustomActive { get; private set; }

    /// <summary>Whether either preset is applied right now.</summary>
    public bool IsApplied => this.IsBasicActive || this.IsCustomActive;

    /// <summary>Whether Basic is the applied preset.</summary>
    public string BasicState => IsBasicActive ? Loc.T("Active") : Loc.T("Inactive");

    /// <summary>Whether Custom is the applied preset.</summary>
    public string CustomState => IsCustomActive ? Loc.T("Active") : Loc.T("Inactive");

    /// <summary>Hard-disables every Apply and Undo button while one of them is running.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyBasicCommand), nameof(ApplyCustomCommand), nameof(UndoCommand))]
    public partial bool IsBusy { get; private set; }

    /// <summary>
    /// True until we've learned which services are present and what matches.
    /// </summary>
    /// <remarks>
    /// Buttons stay disabled meanwhile, so a click can't go through before we know which rows are
    /// tickable.
    /// </remarks>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyBasicCommand), nameof(ApplyCustomCommand), nameof(UndoCommand))]
    public partial bool IsLoading { get; private set; } = true;

    /// <summary>The outcome message shown under the buttons, in plain words.</summary>
    [ObservableProperty]
    public partial string Status { get; private set; } = string.Empty;

    /// <summary>
    /// Works out which services are on this PC and which of them this preset already changed.
    /// </summary>
    /// <remarks>
    /// Present comes from the services' own start values in the registry.
    /// Applied is the engine's own Outstanding set, the same answer its Revert uses.
    /// </remarks>
    public async Task LoadAsync()
    {
        var names = this.Rows.Select(r => r.Service.Name).ToList();
        var (present, applied) = await Background.RunAsync(
            "Reading the services presets",
            () => (Present(names), Changed()),
            timeout: Background.ReadTimeout);

        foreach (var row in this.Rows)
        {
            // Present and changed are matched by service name with the default comparison, so the
            // names must match the catalog's spelling exactly.
            row.IsPresent = present.Contains(row.Service.Name);
            row.IsChanged = applied.Contains(row.Service.Name);
            // A row that can't change anything here is unticked, so Ticked, the dots and the count
            // never include it.
            if (!row.CanTick)
            {
                row.IsChecked = false;
            }
        }

        this._loaded = true;
        this.IsLoading = false;
        this.UpdateFlags();
        // UpdateFlags has to run first, because IsCustomActive is only known once the IsChanged
        // flags from this load are in place.
        if (IsCustomActive)
        {
            // The custom set is the whole point: it shows up exactly as it was left.
            foreach (var row in this.Rows)
            {
                // Custom ticks are restored from what the engine still holds changed, so a
                // reopened page shows the set as it was left, and rows that can't change stay
                // unticked.
                row.IsChecked = row.IsChanged;
            }
        }
    }

    /// <summary>Which of these services this machine actually has.</summary>
    private HashSet<string> Present(IReadOnlyList<string> names)
    {
        var present = new HashSet<string>();
        foreach (var name in names.Where(n =>
            _engine.Machine.Registry.Read(ServiceStartTweak.Key(n), "Start")
                .Value is RegistryValue.DWord))
        {
            present.Add(name);
        }

        return present;
    }

    /// <summary>
    /// Which of this tweak's services the engine still holds an outstanding file for, by name.
    /// </summary>
    private HashSet<string> Changed()
    {
        // Targets are compared without regard to case, so a target recorded in different casing
        // still marks its service changed.
        var targets = _engine.OutstandingTargets(Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var changed = new HashSet<string>();
        foreach (var name in DebloatTweaks.ServicesBasic.Services.Select(s => s.Name)
            .Where(n => targets.Contains(ForbiddenTargets.ServiceStartTarget(n))))
        {
            changed.Add(name);
        }

        return changed;
    }

    /// <summary>Picks up a Backups & Fixes undo while this page is on screen.</summary>
    private void OnCardsRefreshed()
    {
        // While the card still has an undo, the true state is re-read from the engine, but only
        // after a first load; before that, only the flags are refreshed.
        if (this.Card?.HasUndo == true)
        {
            if (this._loaded)
            {
                // The returned task isn't awaited; ReloadQuietlyAsync catches its own errors, so a
                // failed background reload leaves the page as it was.
                this.ReloadQuietlyAsync();
            }
            else
            {
                this.UpdateFlags();
            }

            return;
        }

        // Back to original: the services hold their own values again.
        foreach (var row in this.Rows)
        {
            row.IsChanged = false;
        }

        this.UpdateFlags();
    }

    /// <summary>Re-reads where things stand, without flashing the page back to a loading state.</summary>
    private async Task ReloadQuietlyAsync()
    {
        try
        {
            await this.LoadAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }
    }

    /// <summary>Recomputes which preset is applied from the rows, and which is ready to be.</summary>
    private void UpdateFlags()
    {
        // Either preset counts as applied only while the card still holds an undo and at least one
        // row is still changed; with no undo history, stale IsChanged flags light nothing.
        var on = this.Card?.HasUndo == true && this.Rows.Any(r => r.IsChanged);
        // A changed row outside Basic can only have come from Custom, so Custom wins; Basic is
        // applied only when every changed row is one of Basic's.
        this.IsCustomActive = on && this.Rows.Any(r => r.IsChanged && !r.InBasic);
        this.IsBasicActive = on && !this.IsCustomActive;

        this.OnPropertyChanged(nameof(Lock));
        this.OnPropertyChanged(nameof(ShowBasicApply));
        this.OnPropertyChanged(nameof(ShowBasicUpgrade));
        this.OnPropertyChanged(nameof(ShowCustomApply));
        this.ApplyBasicCommand.NotifyCanExecuteChanged();
        this.OnCustomChanged();
    }

    /// <summary>The tick column moved, so the dots and the apply state follow it.</summary>
    private void OnCustomChanged()
    {
        this.OnPropertyChanged(nameof(CustomDots));
        this.OnPropertyChanged(nameof(CustomKept));
        this.OnPropertyChanged(nameof(CustomKeptText));
        this.OnPropertyChanged(nameof(CustomUsage));
        this.OnPropertyChanged(nameof(CustomCountText));
        this.ApplyCustomCommand.NotifyCanExecuteChanged();
    }

    /// <summary>How many of the five levels of detail these services leave.</summary>
    /// <remarks>At least one dot stays lit.</remarks>
    private static int Kept(IEnumerable<PresetServiceRow> rows) =>
        Math.Clamp(5 - rows.Count(r => r.Service.Noticeable), 1, 5);

    /// <summary>Lights the first <paramref name="kept"/> of five dots.</summary>
    private static System.Collections.Generic.IReadOnlyList<bool> Dots(int kept) =>
        Enumerable.Range(0, 5).Select(i => i < kept).ToList();

    /// <summary>What the kept count is, named rather than a score.</summary>
    private static string KeptText(int kept) => kept == 5
        ? Loc.T("Everything you use keeps working")
        : Loc.T($"{kept} of 5: one or more features stop");

    /// <summary>Basic is applicable while you can act on it and it isn't the one already applied.</summary>
    private bool CanApplyBasic() =>
        !this.IsBusy && !this.IsLoading && !BasicLock.IsLocked && !this.IsBasicActive &&
        this.BasicRows.Any(r => r.CanTick);

    /// <summary>Applies Basic: Custom's exact method, on exactly Basic's services.</summary>
    [RelayCommand(CanExecute = nameof(CanApplyBasic))]
    private Task ApplyBasicAsync() => this.ApplyAsync(Loc.T("Basic"), BasicRows.Where(r => r.CanTick).ToList());

    /// <summary>Custom is applicable while you can act on it, something is ticked, and the ticks differ.</summary>
    private bool CanApplyCustom() =>
        !this.IsBusy && !this.IsLoading && !CustomLock.IsLocked &&
        this.Ticked.Any() &&
        !(this.IsCustomActive &&
            this.Ticked.Select(r => r.Service.Name).ToHashSet()
                .SetEquals(this.Rows.Where(r => r.IsChanged).Select(r => r.Service.Name)));

    /// <summary>Applies the preset.</summary>
    [RelayCommand(CanExecute = nameof(CanApplyCustom))]
    private Task ApplyCustomAsync() => this.ApplyAsync(Loc.T("Custom"), Ticked.ToList());

    /// <summary>
    /// Undoes whichever preset is on, and then applies the new one, in one plan.
    /// </summary>
    /// <remarks>
    /// Each preset holds one file per (service, registry value), so the targets never collide and
    /// the undo's outstanding files are untouched. Apply wouldn't do that: those files are keyed by
    /// service name, so the new preset's files would overwrite them, and its undo would put back
    /// what the old one wrote rather than what was there before it. For a different option on the
    /// same one, Apply is normal and replaces.
    /// </remarks>
    private async Task ApplyAsync(string preset, IReadOnlyList<PresetServiceRow> rows)
    {
        // The ticked service names are joined into the single option string the engine receives
        // for this tweak, so the applied set is exactly these rows.
        var option = TweakChoice.Join(rows.Select(r => r.Service.Name));
        var revert = this.Card?.HasUndo == true;
        var plans = new List<Func<CancellationToken, Task<ChangePlan>>>();
        // When a preset is already on, its revert goes first in the same run, so the new preset's
        // files never overwrite the undo files that hold the values from before either preset.
        if (revert)
        {
            plans.Add(ct => _engine.PlanRevertAsync(RevertRequest.For(Id), ct));
        }

        plans.Add(ct => _engine.PlanApplyAsync(new ApplyRequest([Id], Options: new Dictionary<TweakId, string> { [Id] = option }), ct));

        this.IsBusy = true;
        try
        {
            // A null result is treated like a cancellation below: nothing ran, so nothing changed.
            var result = await _cards.RunPlansAsync(Loc.T($"Applying the {preset} services preset"), plans);
            this.Status = result?.Status switch
            {
                EngineRunStatus.Completed
                    => Loc.T($"{preset} is on. Restart Windows to finish."),
                EngineRunStatus.NothingToDo => Loc.T("Nothing to change: these services are already set that way."),

                // A stopped run that still has outcomes means the undo went through before the new
                // preset was stopped, and it's said that way.
                EngineRunStatus.Cancelled when revert && result.Outcomes.Count > 0 => Loc.T(
                    $"{preset} wasn't applied. The preset you had was undone first, so every service is back to its own start type. Restart Windows to finish."),
                null or EngineRunStatus.Cancelled =>
                    Loc.T("Cancelled. Nothing was changed."),
                _ => Loc.T("Not changed. See the message."),
            };
        }
        finally
        {
            this.IsBusy = false;
        }

        // The card's checkmark and the undo's availability both change, so the whole set is re-read.
        await this.LoadAsync();
    }

    /// <summary>The footer's Undo is available while a preset is applied.</summary>
    private bool CanUndo() => !this.IsBusy && !this.IsLoading && this.IsApplied;

    /// <summary>
    /// Puts every service back to the start type it had before this card ever touched it.
    /// </summary>
    /// <remarks>The engine restores the original file, not merely the opposite value, so it's exact.</remarks>
    [RelayCommand(CanExecute = nameof(CanUndo))]
    private async Task UndoAsync()
    {
        this.IsBusy = true;
        try
        {
            var result = await _cards.RunPlanAsync(
                Loc.T("Undoing the services preset"),
                ct => _engine.PlanRevertAsync(RevertRequest.For(Id), ct));
            this.Status = result?.Status switch
            {
                EngineRunStatus.Completed
                    => Loc.T("Undone: every service is back to the start type it had. Restart Windows to finish."),
                null or EngineRunStatus.Cancelled => Loc.T("Cancelled. Nothing was changed."),
                _ => Loc.T("Not undone. See the message, or use Backups & Fixes."),
            };
        }
        finally
        {
            this.IsBusy = false;
        }

        // Nothing applied any more, so the ticks go back to Basic's services that can change here.
        await this.LoadAsync();
        // This runs after the reload, so the Basic default ticks aren't replaced with the changed
        // set; when Custom is still applied, the reload's restored ticks stay.
        if (!this.IsCustomActive)
        {
            foreach (var row in this.Rows)
            {
                // Rows that can't change here are left unticked, the same rule LoadAsync applies.
                row.IsChecked = row.InBasic && row.CanTick;
            }
        }
    }
}
