/*
 * Watches the tweak card store and, on each refresh, puts the graphics tweaks that DriverChange
 * says need redoing into Stale. It then builds a message naming them and the current driver, and
 * shows the banner unless that exact set was dismissed. Reapply queues one revert plan per stale
 * tweak, then one apply plan, all run through the card store. UndoThem queues only the reverts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GarteVia.Core.Engine;
using GarteVia.Core.Hardware;
using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Cards;
using GarteVia.Presentation.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>Spots a GPU/driver change and offers a one-click re-apply. On Tweaks, above the list.</summary>
public sealed partial class DriverChangeViewModel : ObservableObject, IUsesTweaks
{
    private readonly TweakEngine _engine;
    private readonly TweakCardStore _cards;
    private readonly ISystemSnapshot _system;
    private string? _dismissed;
    public IEnumerable<TweakId> TweaksUsed => _cards.Cards.Where(c => DriverChange.IsGraphicsTweak(c.Tweak)).Select(c => c.Id);

    public DriverChangeViewModel(TweakEngine engine, TweakCardStore cards, ISystemSnapshot system)
    {
        _engine = engine;
        _cards = cards;
        _system = system;
        // Reruns on every store refresh, so Stale follows card status changes, including those the
        // commands below cause.
        cards.Refreshed += (_, _) => Update();
        Update();
    }

    public string Title => Loc.T("Driver changed — re-apply?");
    [ObservableProperty] public partial bool IsVisible { get; private set; }
    [ObservableProperty] public partial string Text { get; private set; } = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ReapplyCommand), nameof(UndoThemCommand))]
    public partial IReadOnlyList<TweakId> Stale { get; private set; } = [];
    /// <summary>
    /// Identifies the flagged set by its ids in order; for tweaks A and B the key is "A,B".
    /// </summary>
    private string Key => string.Join(",", Stale.Select(t => t.Value));

    private void Update()
    {
        var flagged = _cards.Cards.Where(c => DriverChange.IsGraphicsTweak(c.Tweak) && DriverChange.NeedsRedo(c.Tweak, c.StatusKind, c.HasUndo)).ToList();
        Stale = new List<TweakId>(flagged.Select(c => c.Id));
        Text = flagged.Count == 0 ? string.Empty : DriverChange.Message(flagged.Select(c => Loc.T(c.Tweak.Name)).ToList(), DriverChange.DriverText(_system.Current));
        // A dismissed banner returns only when the flagged set changes, for example from "A,B" to
        // "A".
        IsVisible = flagged.Count > 0 && _dismissed != Key;
    }

    private bool HasStale() => Stale.Count > 0;

    [RelayCommand(CanExecute = nameof(HasStale))]
    private async Task ReapplyAsync()
    {
        // Update swaps in a new list rather than changing this one, so the captured ids stay fixed
        // while the plans run.
        var ids = Stale;
        // Undo each stale tweak first, then apply them all again.
        var plans = ids.Select(id => (System.Func<System.Threading.CancellationToken, Task<ChangePlan>>)(ct => _engine.PlanRevertAsync(RevertRequest.For(id), ct))).ToList();
        // Added after all the reverts, so the apply runs last and covers every id in a single
        // request.
        plans.Add(ct => _engine.PlanApplyAsync(new ApplyRequest(ids), ct));
        await _cards.RunPlansAsync(
            Loc.T(ids.Count, $"Re-applying a GPU tweak", $"Re-applying GPU tweaks"),
            plans);
    }

    [RelayCommand(CanExecute = nameof(HasStale))]
    private async Task UndoThemAsync()
    {
        var ids = Stale;
        await _cards.RunPlansAsync(
            Loc.T(ids.Count, $"Undoing a GPU tweak", $"Undoing GPU tweaks"),
            ids.Select(id => (System.Func<System.Threading.CancellationToken, Task<ChangePlan>>)(ct => _engine.PlanRevertAsync(RevertRequest.For(id), ct))).ToList());
    }

    [RelayCommand]
    private void NotNow()
    {
        // Only this exact set is dismissed.
        _dismissed = Key;
        IsVisible = false;
    }
}
