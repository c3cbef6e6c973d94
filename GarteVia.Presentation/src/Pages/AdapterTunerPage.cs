/*
 * Reads the active network adapter's advanced driver properties into rows, pre-ticks the ones
 * whose recommended value differs from the stored one, and applies the ticked ones through the
 * tweak engine as one plan. LoadAsync does the driver reads on a background task, builds TunerRow
 * items, and counts the engine's outstanding targets to decide whether Undo is offered. ApplyAsync
 * joins the picked rows into one option string for PlanApplyAsync and then reloads. UndoAsync
 * reverts the same tweak id and reloads. A lazily created PlanLock gates Apply.
 */
using GarteVia.Core.Engine;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarteVia.Presentation.Cards;
using GarteVia.Presentation.Services;
using GarteVia.Presentation.Upgrade;
using GarteVia.Core.Licensing;

namespace GarteVia.Presentation.Pages;

/// <summary>One adapter property: what it's set to, what the page recommends, and whether
/// the user wants it changed.</summary>
public sealed partial class TunerRow : ObservableObject
{
    public required TunerProperty Property { get; init; }
    public required string Current { get; init; }
    public string? RecommendedValue { get; init; }
    /// <summary>
    /// A null RecommendedValue means the tweak has no target for this property, so the row shows
    /// "Keep as is" instead of a driver value.
    /// </summary>
    public string Recommended => RecommendedValue == null
        ? Loc.T("Keep as is")
        : Display(Property.Keyword, RecommendedValue);
    /// <summary>
    /// The loader sets this only when a recommendation exists and differs from the registry value,
    /// so rows already at the target can't be applied.
    /// </summary>
    public bool CanApply { get; init; }
    [ObservableProperty] public partial bool IsSelected { get; set; }

    /// <summary>The number the driver understands, said plainly.</summary>
    public static string Display(string keyword, string value) => (keyword, value) switch
    {
        ("*FlowControl", "0") or ("*RSS", "0") => Loc.T("Disabled"),
        ("*RSS", "1") => Loc.T("Enabled"),
        _ => value,
    };
}

/// <summary>Expandable Win11Debloat-style card: reads the active adapter's buffer counts and
/// receive-side scaling, lets the user tick the properties that need changing, and applies
/// the ticked ones in one undoable change.</summary>
public sealed partial class AdapterTunerViewModel : ObservableObject, ILoadsWhenShown
{
    static readonly TweakId Id = NetworkToolTweaks.AdapterTuner.Id;

    readonly TweakCardStore cards;
    readonly TweakEngine engine;
    readonly ISystemSnapshot system;
    PlanLock? _lock;
    /// <summary>
    /// The lock is built on first access. CanApply reads it, so the first CanExecute query for
    /// Apply creates it and subscribes to Changed.
    /// </summary>
    public PlanLock Lock => _lock ??= CreateLock();
    PlanLock CreateLock()
    {
        var l = new PlanLock(cards, PlanFeature.AdapterTuner,
            Loc.T("Reading your adapter's settings is free, and Undo always works."));
        // Without this, the Apply button would keep its old enabled state when the lock changes.
        l.Changed += (_, _) => ApplyCommand.NotifyCanExecuteChanged();
        return l;
    }

    public AdapterTunerViewModel(TweakCardStore cards, TweakEngine engine, ISystemSnapshot system)
        => (this.cards, this.engine, this.system) = (cards, engine, system);

    public string Honesty => Loc.T(NetworkToolTweaks.AdapterTuner.Details.HonestyNote);

    [ObservableProperty] public partial IReadOnlyList<TunerRow> Rows { get; private set; } = Array.Empty<TunerRow>();
    [ObservableProperty] public partial string AdapterName { get; private set; } = string.Empty;
    [ObservableProperty] public partial string Status { get; private set; } = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(UndoCommand))]
    public partial bool HasChanges { get; private set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ToggleText), nameof(ToggleIcon))] public partial bool IsExpanded { get; set; }

    public string ToggleText => IsExpanded ? Loc.T("Hide") : Loc.T("Show");
    public string ToggleIcon => IsExpanded ? "chevron-down"! : "chevron-right";
    [RelayCommand] void Toggle() => IsExpanded = !IsExpanded;

    /// <summary>Reads the active adapter and fills the table.</summary>
    public async Task LoadAsync()
    {
        var info = system.Current;
        // Proceeds only when Network is present, has no Blocker, and has an active adapter.
        // Otherwise the table and name are cleared.
        if (info.Network is not { Blocker: null } network || network.Active is not { } active)
        {
            AdapterName = string.Empty;
            Rows = [];
            // Falls back to a generic message when Network itself is null or carries no
            // AdapterBlocker text.
            Status = info.Network?.AdapterBlocker ?? Loc.T("Your network adapter couldn't be read.");
            return;
        }
        var kind = active.Kind == AdapterKind.WiFi ? "Wi-Fi" : Loc.T("Ethernet");
        AdapterName = $"{DeviceNames.Plain(active.Description)} ({kind})";
        // The driver reads and the target count run off the caller's thread, bounded by
        // Background.ReadTimeout. The observable properties are only assigned after the await.
        var (rows, outstanding) = await Background.RunAsync("Reading adapter settings", () =>
        {
            var rows = new List<TunerRow>();
            foreach (var property in AdapterTunerTweak.Properties)
            {
                // Properties this driver doesn't expose read as null and are skipped, so there can
                // be fewer rows than catalog entries.
                if (engine.Machine.Network.ReadAdvanced(active.InterfaceGuid, property.Keyword) is not { } read)
                    continue;
                var recommended = AdapterTunerTweak.Recommended(read);
                // Current prefers the driver's display text, then the registry value through
                // Display. For example, *RSS stored as "1" with no display text shows "Enabled".
                // When neither exists, it shows "Driver default".
                rows.Add(new TunerRow
                {
                    Property = property with { Name = Loc.T(property.Name), Why = Loc.T(property.Why) },
                    Current = read.DisplayValue ?? (read.RegistryValue is { } v
                        ? TunerRow.Display(property.Keyword, v) : Loc.T("Driver default")),
                    RecommendedValue = recommended,
                    CanApply = recommended != null && recommended != read.RegistryValue,
                });
            }
            // A count above zero means an earlier apply left values that can still be reverted.
            return (rows, engine.OutstandingTargets(Id).Count);
        }, timeout: Background.ReadTimeout);
        // Rows are pre-ticked before Rows is assigned, so the bound table first appears already
        // ticked.
        foreach (var row in rows.Where(static r => r.CanApply))
            row.IsSelected = true;
        Rows = rows;
        HasChanges = outstanding > 0;
        Status = rows.Count == 0
            ? Loc.T("Your adapter's driver doesn't have any of these settings.")
            : rows.Any(static r => r.CanApply)
                ? Loc.T("Ticked rows will be set to the recommended value.")
                : Loc.T("Everything is already at the recommended value.");
    }

    bool CanApply() => !Lock.IsLocked;
    [RelayCommand(CanExecute = nameof(CanApply))]
    async Task ApplyAsync()
    {
        // Requiring CanApply as well drops ticked rows that have no recommended value.
        var picked = Rows.Where(r => r.IsSelected && r.CanApply).ToList();
        if (picked.Count == 0) { Status = Loc.T("Tick at least one setting with a recommended value."); return; }
        // For example, *RSS→1 and *FlowControl→0 produce "*RSS=1;*FlowControl=0".
        var option = string.Join(';', picked.Select(r => $"{r.Property.Keyword}={r.RecommendedValue}"));
        var result = await cards.RunPlanAsync(Loc.T("Tuning your network adapter"), ct =>
            engine.PlanApplyAsync(new(new[] { Id }, Options: new Dictionary<TweakId, string> { [Id] = option }), ct));
        // The reload runs before the final Status is set, because LoadAsync overwrites Status.
        await LoadAsync();
        // A null result from RunPlanAsync is reported the same as a cancellation.
        Status = result?.Status switch
        {
            EngineRunStatus.Completed
                => Loc.T("Done. The old values are saved: press Undo to put them back."),
            EngineRunStatus.Cancelled or null => Loc.T("Cancelled. Nothing was changed."),
            _ => Loc.T("Not changed. See the message."),
        };
    }

    /// <summary>
    /// HasChanges raises CanExecuteChanged for this command, so Undo re-enables whenever a load
    /// finds outstanding targets.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasChanges))]
    async Task UndoAsync()
    {
        await cards.RunPlanAsync(Loc.T("Putting your adapter settings back"),
            ct => engine.PlanRevertAsync(RevertRequest.For(Id), ct));
        // The reload refreshes the current values and HasChanges after the revert.
        await LoadAsync();
    }
}
