/*
 * Two view models for pages. NetworkRepairViewModel builds a list with the repair action, plus the
 * Winsock action when opted in, and runs it through the card store. A plan lock decides whether
 * that command can run. PriorityGameRow shows one game's data and hands its toggle to a callback
 * supplied by its owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GarteVia.Core.Actions;
using GarteVia.Core.Engine;
using GarteVia.Core.Localization;
using GarteVia.Core.Licensing;
using GarteVia.Presentation.Cards;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Loc = GarteVia.Core.Localization.Loc;
using GarteVia.Presentation.Upgrade;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// The view model of the internet repair card. The repair always runs;
/// resetting the Winsock catalog as well is opt-in.
/// </summary>
public sealed partial class NetworkRepairViewModel : ObservableObject
{
    private readonly TweakCardStore _cards;
    private readonly IOneShotAction _repair;
    private readonly IOneShotAction _winsock;

    public NetworkRepairViewModel(TweakCardStore cards, IOneShotAction repair, IOneShotAction winsock)
    {
        _cards = cards;
        _repair = repair;
        _winsock = winsock;
    }

    /// <summary>Built on first use.</summary>
    private PlanLock? _lock;
    /// <summary>
    /// Built lazily so the Changed handler is attached exactly once; CanRun reads Lock, so the
    /// first CanExecute check creates it.
    /// </summary>
    public PlanLock Lock => _lock ??= CreateLock();

    private PlanLock CreateLock()
    {
        var plan = new PlanLock(_cards, PlanFeature.NetworkRepair, Loc.T("Every other fix on this tab is free."));
        // Re-evaluates CanRun whenever the lock state changes, so the Run command enables or
        // disables without any other trigger.
        plan.Changed += (_, _) => RunCommand.NotifyCanExecuteChanged();
        return plan;
    }

    public string Description => _repair.Description;
    public string WinsockText => _winsock.Description;

    [ObservableProperty] public partial bool AlsoResetWinsock { get; set; }
    [ObservableProperty] public partial string Result { get; private set; } = string.Empty;

    private bool CanRun() => !Lock.IsLocked;

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunAsync()
    {
        // The repair is always first; with AlsoResetWinsock set, both actions go to the store in
        // one call, repair then Winsock.
        IReadOnlyList<IOneShotAction> actions = AlsoResetWinsock
            ? new[] { _repair, _winsock }
            : new[] { _repair };
        EngineRunResult result = await _cards.RunActionsAsync(actions, Loc.T("Repairing the network"));
        // A null result clears the text; otherwise each outcome's Detail is joined with single
        // spaces, so details "A" and "B" give "A B".
        Result = result is null ? string.Empty : string.Join(" ", result.Outcomes.Select(o => o.Detail));
    }
}

/// <summary>
/// One row of the Games tab: a game the machine has installed, its icon when the
/// executable can give one, and a toggle for whether its processes run at high priority.
/// </summary>
public sealed partial class PriorityGameRow : ObservableObject
{
    private readonly Func<PriorityGameRow, Task> _toggle;

    public PriorityGameRow(Core.Games.PriorityGame game, Func<PriorityGameRow, Task> toggle)
    {
        _toggle = toggle;
        Game = game;
    }

    public Core.Games.PriorityGame Game { get; }
    public string Name => Game.Name;
    public string? Publisher => Game.Publisher;
    public string? IconPath => Game.Icon?.Value;
    /// <summary>
    /// Each program is passed through GameQosTweak.FileName, and the results are joined with ", ".
    /// </summary>
    public string ProgramsText => string.Join(", ", Game.Programs.Select(Core.Tweaks.Catalog.GameQosTweak.FileName));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    public partial bool IsOn { get; internal set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyCanExecuteChangedFor(nameof(ToggleCommand))]
    public partial bool IsBusy { get; internal set; }

    /// <summary>
    /// Busy takes precedence, so "Working…" shows even when IsOn is true.
    /// </summary>
    public string StatusText => IsBusy ? Loc.T("Working…") : IsOn ? Loc.T("High priority") : Loc.T("Normal");

    private bool CanToggle() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanToggle))]
    private Task ToggleAsync() => _toggle(this);
}
