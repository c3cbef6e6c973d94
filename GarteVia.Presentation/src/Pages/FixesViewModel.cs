using System.Collections.ObjectModel;
using GarteVia.Core.Engine;
using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Presentation.Cards;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// The Fixes page: short scripted repairs for problems that have nothing to do with gaming. It lists the
/// catalog's FixTweaks next to the card that applies each of them.
/// </summary>
public sealed class FixesViewModel
{
    public FixesViewModel(TweakCardStore cards, TweakEngine engine)
    {
        // A fix without a card is not shown: its Fix and Undo buttons would have nothing to act on.
        List<FixRowViewModel> rows = [];
        // Each fix is matched to its card by Id, and the first match wins; the rows keep the order
        // of FixTweaks.All.
        rows.AddRange(FixTweaks.All
            .Select(f => (Fix: f, Card: cards.Cards.FirstOrDefault(c => c.Id == f.Id)))
            .Where(x => x.Card is not null)
            .Select(x => new FixRowViewModel(x.Fix, x.Card!, cards, engine)));
        Rows = new ReadOnlyCollection<FixRowViewModel>(rows);
    }

    public string Intro => Loc.T("Put a Windows feature back the way Windows ships it, for example after another tool turned it off. Each fix asks first and can be undone.");

    public NetworkRepairViewModel NetworkRepair { get; init; }

    public IReadOnlyList<FixRowViewModel> Rows { get; }
}

/// <summary>
/// One scripted repair on the Fixes page. It shows the fix's name, symptom and details next to the card that
/// applies it, and lists the other tweaks the same Fix returns to a default first.
/// </summary>
public sealed partial class FixRowViewModel : ObservableObject
{
    private readonly TweakCardStore _cards;
    private readonly TweakEngine _engine;

    public FixRowViewModel(FixTweak fix, TweakCardViewModel card, TweakCardStore cards, TweakEngine engine)
    {
        Fix = fix;
        Card = card;
        _cards = cards;
        _engine = engine;
        // Every card this row depends on reports changes here, so the status text and button
        // states follow them without polling.
        card.PropertyChanged += OnCardChanged;
        foreach (var undone in UndoFirstCards)
        {
            undone.PropertyChanged += OnCardChanged;
        }
    }

    public FixTweak Fix { get; }

    public TweakCardViewModel Card { get; }

    public string Name => Loc.T(Fix.Name);

    public string Symptom => Loc.T(Fix.Symptom);

    public string WhatItChanges => Loc.T(Fix.Details.WhatItChanges);

    public IReadOnlyList<string> WhatCanHappen
    {
        get
        {
            List<string> result = [];
            result.AddRange(Fix.WhatCanHappen.Select(w => Loc.T(w)));
            // A new list is built on every read, so each Loc.T call uses the current language.
            return new System.Collections.ObjectModel.ReadOnlyCollection<string>(result);
        }
    }

    /// <summary>
    /// The other tweaks this fix returns to a Windows default: Fix reverts each of them that still has a change
    /// pending before it runs its own change.
    /// </summary>
    private IEnumerable<TweakCardViewModel> UndoFirstCards => Fix.Id switch
    {
        var id when id == FixTweaks.InternetSpeed.Id =>
            _cards.Cards.Where(c => c.Tweak.Tab is TweakTab.NetworkAdapter or TweakTab.NetworkTweaks
                || (RetiredTweaks.IsExperimental(c.Tweak) && c.Tweak.Category == TweakCategory.NetworkPing)),
        var id when id == FixTweaks.DnsAutomatic.Id =>
            _cards.Cards.Where(c => c.Tweak is DnsTweak),
        _ => Array.Empty<TweakCardViewModel>(),
    };

    public IReadOnlyList<string> AlsoUndoes
    {
        get
        {
            List<string> result = [];
            // Only cards with a pending change are listed, so this list empties as the earlier
            // tweaks get reverted.
            result.AddRange(UndoFirstCards.Where(c => c.HasUndo).Select(c => c.Name));
            return new System.Collections.ObjectModel.ReadOnlyCollection<string>(result);
        }
    }

    public bool HasAlsoUndoes => AlsoUndoes.Count > 0;

    /// <summary>The card still needs its own Fix when it is not being checked, has no pending change and is
    /// supported here.</summary>
    private bool CardNeedsFix => !Card.IsChecking && !Card.HasUndo && Card.IsSupported && Card.StatusKind != TweakStatusKind.NotSupported;

    /// <summary>Fix is available when the card still needs its own Fix, or when there are other tweaks to put
    /// back.</summary>
    public bool CanFix => !IsBusy && !Card.IsChecking && (CardNeedsFix || HasAlsoUndoes);

    /// <summary>Undo is available while the card has a change pending.</summary>
    public bool CanUndo => !IsBusy && Card.HasUndo;

    /// <summary>
    /// Order matters: checking wins over everything, and a pending change wins over "can be fixed".
    /// "Not available" shows when the card's status is Unknown or the card is not supported here.
    /// </summary>
    public string StatusText => Card.IsChecking ? Loc.T("Checking…")
        : Card.HasUndo ? Loc.T("Fixed by Combo's Tweaks. Undo fix puts the old values back.")
        : (CardNeedsFix || HasAlsoUndoes) ? Loc.T("Can be fixed.")
        : (Card.StatusKind is TweakStatusKind.Unknown or TweakStatusKind.NotSupported || !Card.IsSupported) ? (Card.StatusDetail ?? Loc.T("Not available on this PC."))
        : Loc.T("Already fine: nothing to fix.");

    public bool IsFixed => Card.HasUndo;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanFix), nameof(CanUndo))]
    [NotifyCanExecuteChangedFor(nameof(FixCommand), nameof(UndoCommand))]
    public partial bool IsBusy { get; private set; }

    [ObservableProperty]
    public partial string Status { get; private set; } = string.Empty;

    /// <summary>
    /// Any change on the card or on an undo-first card may change every derived value, so all of
    /// them are raised together with both commands.
    /// </summary>
    private void OnCardChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(CanFix));
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(IsFixed));
        OnPropertyChanged(nameof(AlsoUndoes));
        OnPropertyChanged(nameof(HasAlsoUndoes));
        FixCommand.NotifyCanExecuteChanged();
        UndoCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanFix))]
    private async Task FixAsync()
    {
        // Setting IsBusy disables both commands through CanExecute, so a second click cannot start
        // an overlapping run.
        IsBusy = true;
        try
        {
            List<string> undone = [];
            // The snapshot is taken before the loop because each revert changes HasUndo while the
            // loop is still going through the cards.
            foreach (TweakCardViewModel card in UndoFirstCards.Where(c => c.HasUndo).ToList())
            {
                EngineRunResult? result = await _cards.RunPlanAsync(
                    Loc.T($"Undoing {card.Name}"),
                    ct => _engine.PlanRevertAsync(RevertRequest.For(card.Id), ct));
                // A null result, or any status other than applied or partially applied, leaves the
                // card out of the "undid" report, and the loop carries on with the next card.
                if (result is { Status: EngineRunStatus.Completed or EngineRunStatus.CompletedWithIssues })
                {
                    undone.Add(card.Name);
                }
            }

            if (undone.Count > 0)
            {
                // The cards are refreshed before CardNeedsFix is checked, so that check sees the
                // state after the reverts.
                await _cards.RefreshAsync();
            }

            if (CardNeedsFix)
            {
                // This runs only when the card still needs it; calling the toggle on a card with a
                // pending change would undo it instead.
                await Card.ToggleCommand.ExecuteAsync(null);
            }

            // Status is read from Card.HasUndo after the toggle, not from the toggle's result, so
            // a toggle that failed reports "Not changed." or only the reverts.
            Status = Card.HasUndo
                ? (Fix.Restart == RestartKind.Restart ? Loc.T("Fixed. Restart Windows to finish.") : Loc.T("Fixed."))
                    + (undone.Count > 0 ? " " + Loc.T($"Also undid: {string.Join(", ", undone)}.") : string.Empty)
                : undone.Count > 0 ? Loc.T($"Undid: {string.Join(", ", undone)}.") : Loc.T("Not changed.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private async Task UndoAsync()
    {
        IsBusy = true;
        try
        {
            // A toggle on a card with a pending change reverts it. If HasUndo is still true
            // afterwards, the revert did not go through.
            await Card.ToggleCommand.ExecuteAsync(null);
            Status = Card.HasUndo
                ? Loc.T("Not undone. See the message.")
                : Loc.T("Undone: the values from before the fix are back.");
        }
        finally
        {
            IsBusy = false;
        }
    }
}
