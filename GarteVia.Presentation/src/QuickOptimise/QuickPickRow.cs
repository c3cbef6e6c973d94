using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarteVia.Core.Localization;
using GarteVia.Core.Profiles;
using GarteVia.Core.Tweaks;

namespace GarteVia.Presentation.QuickOptimise;

/// <summary>
/// One item in the picks list. What a run uses is the ones with the box ticked. The callback
/// tells the window to refresh the tally and the enabled state, without the row knowing about
/// either.
/// </summary>
public sealed partial class QuickPickRow : ObservableObject
{
    internal QuickPickRow(QuickPick pick, Action changed)
    {
        Pick = pick;
        // The callback must be set before IsOn, because setting IsOn to true raises OnIsOnChanged,
        // which calls it.
        _changed = changed;
        // Only a switch can start ticked. Every other kind of pick starts off.
        IsOn = pick.IsSwitch && pick.OnByDefault;
        // The explanation starts open only for a manual point that can still be opened from here.
        ShowWhy = HasSettings;
    }

    public QuickPick Pick { get; }

    public string Icon => Pick.Icon;

    /// <summary>
    /// A manual point's name and sentence come from the translation catalogue; the others are
    /// shown as they are.
    /// </summary>
    public string Name => Pick.Manual is not null
        ? Loc.T(Pick.Name)
        : Pick.Name;

    public string Reason => Pick.Manual is not null
        ? Loc.T(Pick.Reason)
        : Pick.Reason;

    /// <summary>Whether the pick covers several items and has a count to show.</summary>
    public bool HasCount => Pick.Several && Pick.Count > 0;
    public string CountText => Pick.CountText;

    public bool HasSwitch => Pick.IsSwitch;

    /// <summary>The plan that carries this pick, shown beside it so the screen says what will be asked for.</summary>
    public string TagText => Pick.NeedsPlan is { } tier ? TweakTiers.Display(tier) : string.Empty;

    /// <summary>A pick that's already the way this asks for it.</summary>
    public bool IsSet => Pick.AlreadyOn;

    /// <summary>A write that needs no plan.</summary>
    public bool HasSteps => Pick.Kind == QuickPickKind.Steps && Pick.NeedsPlan is null;

    /// <summary>
    /// A manual point with a link to open, that isn't already the way this asks for it.
    /// </summary>
    public bool HasSettings => Pick.Kind == QuickPickKind.Settings && Pick.Manual?.Link is not null && !Pick.AlreadyOn;

    /// <summary>The sentence on the link that opens it, or null for a manual point that can't be opened from here.</summary>
    public string? SettingsLabel => Pick.Manual?.LinkLabel is { } label ? Loc.T(label) : null;

    public bool IsUnknown => Pick.Unknown;

    /// <summary>
    /// What a screen reader says about the row: its name, its count where it has one, and its
    /// sentence.
    /// </summary>
    public string Description => Name + (HasCount ? " (" + CountText + ")" : string.Empty) + ": " + Reason;

    [ObservableProperty]
    public partial bool IsOn { get; set; }

    [ObservableProperty]
    public partial bool ShowWhy { get; private set; }

    [RelayCommand]
    private void ToggleWhy() => ShowWhy = !ShowWhy;

    /// <summary>
    /// Runs on every change, whether from the tick box or from code, so the tally always follows.
    /// </summary>
    partial void OnIsOnChanged(bool value) => _changed();

    private readonly Action _changed;
}

/// <summary>One plan's group of picks, for the screen's list.</summary>
public sealed record QuickGroupView(string Name, IReadOnlyList<QuickPickRow> Rows);
