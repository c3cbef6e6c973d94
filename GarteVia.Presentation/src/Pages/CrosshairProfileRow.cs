using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarteVia.Core.Crosshair;

namespace GarteVia.Presentation.Pages;

/// <summary>A game with a crosshair of its own; picking another crosshair or removing the row goes back to the page.</summary>
public sealed partial class CrosshairProfileRow : ObservableObject
{
    private readonly Action<CrosshairProfileRow, CrosshairTileViewModel> _change;
    private readonly Action<CrosshairProfileRow> _remove;
    private CrosshairTileViewModel? _crosshair;

    public CrosshairProfileRow(CrosshairGameProfile profile, IReadOnlyList<CrosshairTileViewModel> choices, CrosshairTileViewModel? crosshair,
        bool isRunning, Action<CrosshairProfileRow, CrosshairTileViewModel> change, Action<CrosshairProfileRow> remove)
    {
        Profile = profile;
        Choices = choices;
        _crosshair = crosshair;
        IsRunning = isRunning;
        _change = change;
        _remove = remove;
    }

    public CrosshairGameProfile Profile { get; set; }

    /// <summary>The game's name.</summary>
    public string Name => Profile.Name;

    /// <summary>The crosshairs the game can be given.</summary>
    public IReadOnlyList<CrosshairTileViewModel> Choices { get; }

    /// <summary>Whether this game is the one running.</summary>
    public bool IsRunning { get; }

    /// <summary>The game's crosshair; null while its crosshair has no tile. Picking another gives it to the game.</summary>
    public CrosshairTileViewModel? Crosshair
    {
        get => _crosshair;
        set
        {
            if (value is null || !SetProperty(ref _crosshair, value)) return;
            _change(this, value);
        }
    }

    [RelayCommand]
    private void Remove() => _remove(this);
}
