using System.Diagnostics.CodeAnalysis;
using GarteVia.Core.Engine;
using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Pages;
using GarteVia.Presentation.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Cards;

/// <summary>
/// A fixed bundle of tweaks shown as one card: recommended defaults or
/// gaming presets. It reuses the member tweaks' cards and the shared
/// <see cref="TweakEngine"/>, so a bundle can never do anything a tweak
/// card can't.
/// </summary>
public sealed partial class PresetCardViewModel : ObservableObject, IUsesTweaks
{
    private readonly TweakCardStore _cards;
    private readonly TweakEngine _engine;

    /// <summary>Whether the last reading said this preset is the one in place; null when unknown.</summary>
    private bool? _isThisOne;

    private bool _factsLoaded;

    /// <summary>What this preset changes on the machine.</summary>
    public IEnumerable<TweakId> TweaksUsed => Tweaks;

    /// <param name="icon">
    /// A bare icon name, e.g. "gamepad".
    /// </param>
    /// <param name="tweaks">
    /// The member tweaks, in display order.
    /// </param>
    public PresetCardViewModel(
        TweakCardStore cards,
        TweakEngine engine,
        string icon,
        string title,
        string description,
        params IReadOnlyList<TweakId> tweaks)
    {
        ArgumentNullException.ThrowIfNull(cards);
        ArgumentNullException.ThrowIfNull(engine);

        _cards = cards;
        _engine = engine;
        Icon = icon;
        Title = title;
        Description = description;
        Tweaks = tweaks;

        // Any store refresh or plan change can flip a member's state, so the card recomputes
        // itself from the shared cards each time.
        cards.Refreshed += (_, _) => Refresh();
        cards.PlanChanged += (_, _) => Refresh();
        // Init-only properties such as ReadFacts, IsMemberOn and BlockedReason are assigned after
        // the constructor returns, so this first pass sees their defaults. Later refreshes see the
        // real values.
        Refresh();
    }

    public string Icon { get; }

    public string Title { get; }

    public string Description { get; }

    public IReadOnlyList<TweakId> Tweaks { get; }

    /// <summary>The mode each member is applied with, when it has one.</summary>
    public IReadOnlyDictionary<TweakId, string>? Options { get; init; }

    /// <summary>Overrides how a member's on state is read for this account.</summary>
    public Func<TweakCardViewModel, bool>? IsMemberOn { get; init; }

    /// <summary>Member ratings fixed at compose time.</summary>
    public IReadOnlyList<PresetRating> Ratings { get; init; } = [];

    /// <summary>
    /// Tweaks to revert first, in order, before applying. Empty for most presets.
    /// </summary>
    public IReadOnlyList<TweakId> RevertFirst { get; init; } = [];

    private IReadOnlyList<PresetRating> _rows = [];

    /// <summary>
    /// The rows computed by the last facts reading. Empty while the reading is
    /// pending, when there is no reader, or when the reading failed.
    /// </summary>
    public IReadOnlyList<PresetRating> Rows
    {
        get => _rows;
        private set
        {
            // AllRatings is derived from Rows, so both are announced together whenever the list
            // instance changes.
            if (!EqualityComparer<IReadOnlyList<PresetRating>>.Default.Equals(_rows, value))
            {
                OnPropertyChanging();
                OnPropertyChanging(nameof(AllRatings));
                _rows = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(AllRatings));
            }
        }
    }

    /// <summary>Every rating this card shows, fixed ones first so the reading
    /// rows sit together after them.</summary>
    public IReadOnlyList<PresetRating> AllRatings => Ratings.Concat(Rows).ToList();

    public string ActiveText { get; init; } = Loc.T("Active");

    public string InactiveText { get; init; } = Loc.T("Inactive");

    public string UnavailableText { get; init; } = Loc.T("Not available on this PC.");

    private bool _isChecking = true;

    public string? BlockedReason { get; init; }

    /// <summary>
    /// Reads the facts this card shows: its rating rows and whether this
    /// preset is the one in place. Null when the card has no such reading.
    /// </summary>
    public Func<PresetFacts>? ReadFacts { get; init; }

    /// <summary>
    /// Reloads the group this card sits in after a run; when unset, the card
    /// reloads its own facts instead.
    /// </summary>
    internal Func<Task>? ReloadGroup { get; set; }

    /// <summary>
    /// The cards of this preset's tweaks that exist in the store, in display order.
    /// </summary>
    public IReadOnlyList<TweakCardViewModel> Members =>
        [.. Tweaks.Select(id => _cards.Cards.FirstOrDefault(c => c.Id == id)).OfType<TweakCardViewModel>()];

    /// <summary>Members that can take effect here: supported, or with an undo.</summary>
    private IEnumerable<TweakCardViewModel> Applicable => Members.Where(c => c.IsSupported || c.HasUndo);

    /// <summary>
    /// On for this account, unless the last reading said this preset is not
    /// the one in place.
    /// </summary>
    private bool IsOnHere(TweakCardViewModel c) =>
        (IsMemberOn?.Invoke(c) ?? c.IsOn) && _isThisOne != false;

    /// <summary>
    /// Every member that can take effect is on here, and at least one can.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText), nameof(ButtonText), nameof(ButtonIcon), nameof(IsUndo))]
    public partial bool IsActive { get; private set; }

    /// <summary>True while a member or this card's facts are still being read.</summary>
    public bool IsChecking
    {
        get => _isChecking;
        private set
        {
            if (_isChecking != value)
            {
                OnPropertyChanging();
                _isChecking = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>What the status line should say right now, for the view to bind.</summary>
    public string StatusText => IsChecking ? Loc.T("Checking…") : IsActive ? ActiveText : InactiveText;

    /// <summary>True when some member that is on here has an undo.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ButtonText), nameof(ButtonIcon), nameof(IsUndo))]
    public partial bool CanUndo { get; private set; }

    /// <summary>
    /// Shows the button as an undo: the preset is on and it has an undo.
    /// </summary>
    public bool IsUndo => IsActive && CanUndo;

    public string ButtonText => IsUndo ? Loc.T("Undo") : IsActive ? Loc.T("Already set on this PC") : Loc.T("Apply");

    public string ButtonIcon => IsUndo ? "undo-2" : "arrow-right";

    /// <summary>True when the button may run: nothing is being read, the preset is
    /// available, and it either undoes or applies something not yet set and not locked.</summary>
    public bool CanRun => !IsChecking && IsAvailable && (IsUndo || (!IsActive && !IsLocked));

    /// <summary>Why the preset can't be used here, once reading has finished.</summary>
    public string? Note => !IsChecking && !IsAvailable ? BlockedReason ?? UnavailableText : null;

    /// <summary>
    /// The lines the last preview produced.
    /// </summary>
    [ObservableProperty]
    public partial IReadOnlyList<string> Changes { get; private set; } = [];

    public bool HasChanges => Changes.Count > 0;

    public bool ShowPreview => IsAvailable && !HasChanges;

    /// <summary>
    /// True when some member can take effect and nothing blocks the preset,
    /// or when it is already active.
    /// </summary>
    [ObservableProperty]
    public partial bool IsAvailable { get; private set; }

    /// <summary>
    /// The highest tier the bundle reaches with each member in its preset mode.
    /// </summary>
    public TweakTier Tier => Members.Select(m => m.Tweak.TierFor(Options?.GetValueOrDefault(m.Id))).DefaultIfEmpty(TweakTier.Free).Max();

    /// <summary>True when activating this preset engages a premium tier.</summary>
    public bool IsPremium => Tier == TweakTier.Premium;

    public string TierText => Loc.T(TweakTiers.Display(Tier));

    /// <summary>True when applying would hit the premium gate.</summary>
    public bool IsLocked => _cards.IsLocked(Tier);

    /// <summary>
    /// True when the view should present this card as locked. Distinct from
    /// <see cref="IsLocked"/> so the undo path stays untouched.
    /// </summary>
    public bool ShowLockedLook => IsLocked && !IsUndo;

    /// <summary>Recomputes the card's state from its members and the last facts reading.</summary>
    public void Refresh()
    {
        var applicable = Applicable.ToList();
        // Also counts as checking when a reader exists but no reading has finished yet. This stays
        // true until LoadFactsAsync completes once.
        IsChecking = Members.Any(c => c.IsChecking) || (ReadFacts is not null && !_factsLoaded);
        // A preset with no applicable members is never active, even though All would be true on an
        // empty list.
        IsActive = applicable.Count > 0 && applicable.All(IsOnHere);
        // BlockedReason stops the preset only while it is off. An active blocked preset stays
        // available so it can still be undone.
        IsAvailable = applicable.Count > 0 && (BlockedReason is null || IsActive);
        // Looks at every member, not just applicable ones, so an unsupported member that is on and
        // has an undo still enables the undo button.
        CanUndo = Members.Any(c => c.HasUndo && IsOnHere(c));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(CanRun));
        OnPropertyChanged(nameof(Note));
        OnPropertyChanged(nameof(IsLocked));
        OnPropertyChanged(nameof(ShowLockedLook));
        // CanRun depends on every value set above, so the command's enabled state is re-queried
        // after they change.
        RunCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Reads this card's facts, if it has a reader, then refreshes.</summary>
    public async Task LoadFactsAsync()
    {
        if (ReadFacts is null) return;

        // Cancellation is not caught: it propagates, _factsLoaded stays false, and the card keeps
        // reporting that it is checking.
        try
        {
            var facts = await Background.RunAsync("Reading " + Title, ReadFacts, Background.ReadTimeout);
            Rows = facts.Rows;
            _isThisOne = facts.IsThisOne;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Rows = [];
            _isThisOne = null;
        }

        // Set after a failed reading too, so the card stops showing "Checking…" with empty rows
        // and an unknown state.
        _factsLoaded = true;
        Refresh();
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunAsync()
    {
        Changes = [];
        if (IsUndo)
        {
            // Undo reverts every member that has an undo, including ones that are currently off
            // here.
            var reverts = Members
                .Where(c => c.HasUndo)
                .Select(c => (Func<CancellationToken, Task<ChangePlan>>)(ct => _engine.PlanRevertAsync(RevertRequest.For(c.Id), ct)))
                .ToList();
            await _cards.RunPlansAsync(Loc.T($"Undo {Title}"), reverts);
        }
        else
        {
            // The tweaks in RevertFirst go back first, in order, before the members apply.
            var revertFirst = RevertFirst
                .Select(id => _cards.Cards.FirstOrDefault(c => c.Id == id))
                .OfType<TweakCardViewModel>()
                .Where(c => c.HasUndo)
                .Select(c => (Func<CancellationToken, Task<ChangePlan>>)(ct => _engine.PlanRevertAsync(RevertRequest.For(c.Id), ct)));
            // Members that are already on here, or that only have an undo, are left out of the
            // apply request.
            var ids = Applicable
                .Where(c => !IsOnHere(c) && c.IsSupported)
                .Select(c => c.Id)
                .ToList();
            // The reverts come first and a single apply plan comes last, so the member tweaks
            // apply after any conflicting tweaks are undone.
            List<Func<CancellationToken, Task<ChangePlan>>> plans =
                [.. revertFirst, ct => _engine.PlanApplyAsync(new ApplyRequest(ids, null, Options), ct)];
            await _cards.RunPlansAsync(Title, plans);
        }

        // Refreshes from the member cards right away, then reloads the facts. ReloadGroup, when
        // set, takes the place of this card's own reload.
        Refresh();
        await (ReloadGroup?.Invoke() ?? LoadFactsAsync());
    }

    [RelayCommand]
    private async Task PreviewAsync()
    {
        var ids = (IsUndo
            ? Members.Where(c => c.HasUndo)
            : Applicable.Where(c => c.IsSupported))
            .Select(c => c.Id)
            .ToList();
        // With nothing to plan, the preview shows the unavailable text instead of calling the
        // engine.
        if (ids.Count == 0) { Changes = [UnavailableText]; return; }

        try
        {
            var plans = await Background.RunAsync<List<ChangePlan>>(
                "Reading what " + Title + " changes",
                async ct =>
                {
                    // In undo mode there is one revert plan per member, awaited one after another
                    // on the same token.
                    if (IsUndo)
                    {
                        var list = new List<ChangePlan>();
                        foreach (var id in ids)
                        {
                            list.Add(await _engine.PlanRevertAsync(RevertRequest.For(id), ct));
                        }
                        return list;
                    }

                    return [await _engine.PlanApplyAsync(new ApplyRequest(ids, null, Options), ct)];
                },
                Background.ReadTimeout);

            // Distinct drops identical lines that several plans report. For example, two reverts
            // both writing "X: 1 → 0" show that line once.
            var rows = plans.SelectMany(p => p.Tweaks)
                .SelectMany(t => t.Changes.Select(c => $"{c.Description}: {c.From} → {c.To}"))
                .Distinct()
                .ToList();
            var skipped = plans.SelectMany(p => p.Skipped)
                .Select(s => $"{Loc.T(s.Name)}: {Loc.T(s.Text)}")
                .Distinct();
            // Skipped lines are listed only when there is at least one real change. Otherwise a
            // single "already set" line replaces them.
            Changes = rows.Count > 0
                ? [.. rows, .. skipped]
                : [Loc.T("Nothing to change: it's already set.")];
        }
        catch (TimeoutException)
        {
            Changes = [Loc.T("The current settings couldn't be read in time. Try again.")];
        }
    }

    [RelayCommand]
    private void ShowUpgrade() => _cards.RequestUpgrade(Tier);

    /// <summary>
    /// ShowPreview depends on IsAvailable and Changes, so it is raised by hand from both change
    /// hooks.
    /// </summary>
    partial void OnIsAvailableChanged(bool value) => OnPropertyChanged(nameof(ShowPreview));

    partial void OnChangesChanged(IReadOnlyList<string> value)
    {
        OnPropertyChanged(nameof(HasChanges));
        OnPropertyChanged(nameof(ShowPreview));
    }
}
