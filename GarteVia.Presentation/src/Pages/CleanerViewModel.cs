using System.Collections.ObjectModel;
using GarteVia.Core.Actions;
using GarteVia.Core.Cleaning;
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

/// <summary>One cleaning target as the page sees it.</summary>
public sealed partial class CleanerRowViewModel : ObservableObject {
    public CleanerRowViewModel(IOneShotAction target) {
        Target = target;
    }

    public IOneShotAction Target { get; }
    public string Name { get { return Loc.T(Target.Name); } }
    public string Description { get { return Loc.T(Target.Description); } }
    public string Note { get { return Target.Note is null ? null : Loc.T(Target.Note); } }
    public string RiskText { get { return Loc.T(TweakText.Display(Target.Risk)); } }
    public Risk Risk { get { return Target.Risk; } }
    public TweakTier Tier { get { return Plans.TierOfAction(Target.Id); } }

    /// <summary>Whether this target is marked for the next clean.</summary>
    [ObservableProperty] public partial bool IsSelected { get; set; }

    /// <summary>What the last scan made of this target.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSelect))]
    public partial ActionPlan Plan { get; set; }

    /// <summary>True once the user's plan no longer reaches this target.</summary>
    [ObservableProperty] public partial bool IsLocked { get; set; }

    /// <summary>Anything worth cleaning, and somewhere to put it.</summary>
    public bool CanSelect { get { return !IsLocked && Plan is { HasWork: true }; } }

    /// <summary>How much is recoverable, said plainly, or why nothing has been found.</summary>
    public string SizeText {
        get {
            if (IsLocked) { return Loc.T($"Included in {Loc.T(TweakTiers.Display(Tier))}"); }
            if (Plan is null) { return Loc.T("Press Scan to see how much can be removed."); }
            if (Plan.Blocker is { } blocker) { return blocker; }
            // Count is compared as a nullable, so an unknown count still takes the size branch and
            // shows zero files; the count form picks singular or plural wording, as in "1.2 MB in
            // 1 file".
            return Plan.Count != 0
                ? Loc.T(Plan.Count.GetValueOrDefault(), $"{Bytes.Format(Plan.Bytes.GetValueOrDefault())} in {Plan.Count} file", $"{Bytes.Format(Plan.Bytes.GetValueOrDefault())} in {Plan.Count} files")
                : Loc.T("Nothing to remove.");
        }
    }

    partial void OnPlanChanged(ActionPlan value) {
        OnPropertyChanged(nameof(SizeText));
        // A rescan that finds nothing, or a blocker, unticks the row, so Clean never runs a target
        // that the last scan said has no work.
        if (!CanSelect) { IsSelected = false; }
    }

    partial void OnIsLockedChanged(bool value) {
        OnPropertyChanged(nameof(SizeText));
        OnPropertyChanged(nameof(CanSelect));
    }
}

/// <summary>Lets the person see what can be removed, choose which targets to clear, and clear them.</summary>
public sealed partial class CleanerViewModel : PageViewModel {
    private readonly TweakEngine _engine;
    private readonly TweakCardStore _cards;
    private readonly SettingsStore _settings;
    private readonly TimeProvider _time;

    public ObservableCollection<CleanerRowViewModel> Rows { get; } = new();

    public CleanerViewModel(
        TweakEngine engine,
        TweakCardStore cards,
        IReadOnlyList<IOneShotAction> targets,
        SettingsStore settings = null,
        TimeProvider time = null) {
        ArgumentNullException.ThrowIfNull(cards);
        ArgumentNullException.ThrowIfNull(targets);
        _settings = settings;
        _time = time ?? TimeProvider.System;
        // Without a settings store the page starts as never run and keeps its timestamp only in
        // memory.
        LastRunUtc = settings?.Load().CleanerLastRunUtc;
        _engine = engine;
        _cards = cards;
        Lock = new PlanLock(cards, PlanFeature.SystemCleaner, Loc.T("Windows temporary files can be cleaned in every plan."));
        foreach (IOneShotAction target in targets) {
            var row = new CleanerRowViewModel(target);
            // One handler per row keeps the Clean button, the summary and the select-all header in
            // step with each tick, including ticks set from AllSelected or cleared by a plan
            // change.
            row.PropertyChanged += (_, e) => {
                if (e.PropertyName == nameof(CleanerRowViewModel.IsSelected)) {
                    CleanCommand.NotifyCanExecuteChanged();
                    OnPropertyChanged(nameof(SelectedSummary));
                    OnPropertyChanged(nameof(AllSelected));
                }
            };
            Rows.Add(row);
        }
        // Locks are applied once at construction and again on every plan change, so a downgrade
        // unticks and blanks targets that are no longer included.
        UpdateLocks();
        cards.PlanChanged += (_, _) => UpdateLocks();
    }

    public PlanLock Lock { get; }
    public override string Key { get { return "cleaner"; } }
    public override string Title { get { return Loc.T("Cleaner"); } }
    public override string Icon { get { return "brush-cleaning"; } }
    public string Intro { get { return Loc.T("Frees up space by removing temporary files and caches. Scan first to see what each item frees. Cleaning can't be undone, so nothing personal is included."); } }

    /// <summary>The weekly clean, for the line that tells the person what happens without them.</summary>
    public WeeklyClean Weekly { get; init; }

    /// <summary>Whether this page is wired for the weekly clean.</summary>
    public bool HasWeekly { get { return Weekly is not null; } }

    /// <summary>Whether the weekly clean runs at all.</summary>
    public bool AutoClean {
        get { return _settings?.Load().AutoClean ?? false; }
        set {
            // Without settings the switch stays off and ignores writes; comparing first avoids a
            // save and change notices when the value is unchanged.
            if (_settings is null || value == AutoClean) { return; }
            _settings.Save(_settings.Load() with { AutoClean = value });
            OnPropertyChanged();
            OnPropertyChanged(nameof(WeeklyText));
        }
    }

    /// <summary>Said plainly, so that switching the weekly clean on is a choice rather than a surprise.</summary>
    public string WeeklyText {
        get {
            List<string> names = Weekly?.Targets.Select(t => Loc.T(t.Name)).ToList() ?? [];
            string targets = names.Count == 0
                ? Loc.T("Nothing your plan includes yet.")
                : Loc.T($"Cleans {string.Join(", ", names)}.");
            string last = _settings?.Load().AutoCleanLastUtc is { } when
                ? Loc.T($"Last weekly clean: {when.ToLocalTime().ToString(Loc.T("d MMM"), Loc.DateCulture)}.")
                : Loc.T("It runs a couple of minutes after you open Combo's Tweaks, at most once a week, and never while a game runs.");
            return $"{targets} {last}";
        }
    }

    /// <summary>True while a scan is in progress, which disables both commands.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand))]
    [NotifyCanExecuteChangedFor(nameof(CleanCommand))]
    public partial bool IsScanning { get; set; }

    /// <summary>Whether a scan has finished since the page was created.</summary>
    [ObservableProperty] public partial bool HasScanned { get; set; }

    /// <summary>What the current selection would clear.</summary>
    public string SelectedSummary {
        get {
            // Rows with no plan add nothing, so the total covers only what the last scan measured;
            // a missing byte count counts as zero.
            List<CleanerRowViewModel> chosen = Rows.Where(r => r.IsSelected && r.Plan is not null).ToList();
            return chosen.Count == 0
                ? Loc.T("Tick the items you want to clean.")
                : Loc.T($"{Bytes.Format(chosen.Sum(r => r.Plan.Bytes.GetValueOrDefault()))} selected");
        }
    }

    /// <summary>
    /// When this page last cleaned successfully, kept in the settings next to the weekly clean's own
    /// timestamp. Only a run the engine reports as Applied or PartiallyApplied counts: a rolled-back run
    /// or a cancel has removed nothing new.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LastRunText))]
    public partial DateTimeOffset? LastRunUtc { get; private set; }

    /// <summary>"Last ran: never", or the local time the last clean ran.</summary>
    public string LastRunText {
        get {
            return LastRunUtc is { } when
                ? Loc.T($"Last ran: {when.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture)}")
                : Loc.T("Last ran: never");
        }
    }

    /// <summary>True when every cleanable target is ticked, for the select-all header.</summary>
    public bool AllSelected {
        get {
            IEnumerable<CleanerRowViewModel> cleanable = Rows.Where(r => r.CanSelect);
            // With no cleanable rows this returns false, not the true that All would give on an
            // empty sequence, so the header is never shown as ticked when there is nothing to
            // choose.
            return cleanable.Any() && cleanable.All(r => r.IsSelected);
        }
        set {
            // Only cleanable rows are ticked, so select-all never marks a locked row or one
            // without work.
            foreach (CleanerRowViewModel row in Rows.Where(r => r.CanSelect)) { row.IsSelected = value; }
        }
    }

    /// <summary>True when there is at least one cleanable target, which is when the select-all header shows.</summary>
    public bool CanSelectAll { get { return Rows.Any(r => r.CanSelect); } }

    private bool CanScan() { return !IsScanning; }

    [RelayCommand(CanExecute = nameof(CanScan))]
    private async Task ScanAsync() {
        IsScanning = true;
        try {
            // Locked rows are left out of the scan, so they keep a null Plan and go on showing the
            // plan text instead of a size.
            List<CleanerRowViewModel> unlocked = Rows.Where(r => !r.IsLocked).ToList();
            IReadOnlyList<ActionPlan> plans = await Task.Run(() =>
                _engine.PlanActionsAsync(new List<IOneShotAction>(unlocked.Select(r => r.Target)), CancellationToken.None));
            // Zip pairs rows with plans by position, so the engine must return one plan per target
            // in the order given; any extra rows or plans past the shorter list are left
            // untouched.
            foreach ((CleanerRowViewModel row, ActionPlan plan) in unlocked.Zip(plans)) { row.Plan = plan; }
            HasScanned = true;
        } finally {
            // The summary and select-all state are raised here, in finally, so the page reflects
            // the new plans even when the engine throws partway through a scan.
            IsScanning = false;
            OnPropertyChanged(nameof(SelectedSummary));
            OnPropertyChanged(nameof(AllSelected));
            OnPropertyChanged(nameof(CanSelectAll));
        }
    }

    /// <summary>
    /// Any ticked row enables Clean; rows only stay ticked while CanSelect holds, because a plan
    /// change or a lock unticks them.
    /// </summary>
    private bool CanClean() { return !IsScanning && Rows.Any(r => r.IsSelected); }

    [RelayCommand(CanExecute = nameof(CanClean))]
    private async Task CleanAsync() {
        List<IOneShotAction> chosen = Rows.Where(r => r.IsSelected).Select(r => r.Target).ToList();
        EngineRunResult result = await _cards.RunActionsAsync(chosen, Loc.T("Cleaning"));
        // Only a run that actually applied something counts. A rolled-back or cancelled run has
        // removed nothing new, so it must not move this timestamp.
        if (result is not null && result.Status is EngineRunStatus.Completed or EngineRunStatus.CompletedWithIssues) {
            LastRunUtc = _time.GetUtcNow();
            _settings?.Save(_settings.Load() with { CleanerLastRunUtc = LastRunUtc });
        }
        // Rows are unticked whatever the result, including a cancel or a failure, so the next
        // clean always starts from a fresh choice.
        foreach (CleanerRowViewModel row in Rows) { row.IsSelected = false; }
        // The rescan after cleaning refreshes every size to what is left; selections are cleared
        // first so no stale tick survives into the new plans.
        await ScanAsync();
    }

    private void UpdateLocks() {
        foreach (CleanerRowViewModel row in Rows) {
            row.IsLocked = _cards.IsLocked(row.Tier);
            // A locked row drops its plan so its size no longer counts in SelectedSummary; setting
            // Plan to null also clears IsSelected through OnPlanChanged, because CanSelect is then
            // false.
            if (row.IsLocked) { row.Plan = null; }
        }
        OnPropertyChanged(nameof(CanSelectAll));
        OnPropertyChanged(nameof(AllSelected));
        OnPropertyChanged(nameof(WeeklyText));
        CleanCommand.NotifyCanExecuteChanged();
    }
}
