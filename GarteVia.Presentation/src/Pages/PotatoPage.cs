/*
 * Wraps a library game as a bindable list row for a per-game potato graphics setting. Setting Look
 * or IsBusy raises change notices for IsOn and StatusText, and IsBusy also re-checks
 * ToggleCommand; the command hands the row to the owner's toggle delegate.
 */
using GarteVia.Core.Abstractions;
using GarteVia.Core.Games;
using GarteVia.Core.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

public sealed record PotatoLook(string Value, string Label);

public sealed partial class PotatoGameRow : ObservableObject
{
    /// <summary>
    /// Runs with this row; the row never changes its own state here.
    /// </summary>
    private readonly Func<PotatoGameRow, Task> toggle;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOn), nameof(StatusText))]
    public partial string? Look { get; internal set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyCanExecuteChangedFor(nameof(ToggleCommand))]
    public partial bool IsBusy { get; internal set; }

    public PotatoGameRow(LibraryGame game, Func<PotatoGameRow, Task> toggle)
    {
        this.toggle = toggle;
        Game = game;
    }

    public LibraryGame Game { get; }
    public string Name => Game.Name;
    public string Source => Game.Source;
    public string? IconPath => Game.Icon?.Value;
    public string ProgramsText => string.Join(", ", Game.Programs);

    public WinPath? Folder { get; init; }
    /// <summary>
    /// Shows the joined program names when no folder is set.
    /// </summary>
    public string DetailText => Folder?.Value ?? ProgramsText;

    public bool IsOgFortnite { get; init; }
    public bool CanSwitch => !IsOgFortnite;
    public string? Note =>
        IsOgFortnite
            ? Loc.T("NVIDIA treats every copy of Fortnite as one program, so this follows Fortnite potato graphics above, like Fortnite from Epic.")
            : null;

    /// <summary>
    /// Any non-null Look counts as on, even one StatusText has no label for.
    /// </summary>
    public bool IsOn => Look != null;

    /// <summary>
    /// Busy wins. Look "clay" shows "Clay", an unlisted non-null value shows "Potato", and null
    /// shows "Normal".
    /// </summary>
    public string StatusText => IsBusy ? Loc.T("Working…") : Look switch
    {
        "clay" => Loc.T("Clay"),
        "mild" => Loc.T("Mild"),
        "medium" => Loc.T("Medium"),
        _ => IsOn ? Loc.T("Potato") : Loc.T("Normal"),
    };

    /// <summary>
    /// Fortnite rows can never toggle, because IsOgFortnite is fixed at init.
    /// </summary>
    private bool CanToggle() => !IsBusy && CanSwitch;

    [RelayCommand(CanExecute = nameof(CanToggle))]
    private Task ToggleAsync() => toggle(this);
}
