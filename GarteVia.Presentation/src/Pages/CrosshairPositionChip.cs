using CommunityToolkit.Mvvm.ComponentModel;

namespace GarteVia.Presentation.Pages;

/// <summary>A saved place for the crosshair, or the built-in centre.</summary>
public sealed partial class CrosshairPositionChip(string name, int x, int y, bool isCentre) : ObservableObject
{
    public string Name { get; } = name;
    public int X { get; } = x;
    public int Y { get; } = y;
    public bool IsCentre { get; } = isCentre;

    /// <summary>Whether the crosshair is at this place now.</summary>
    [ObservableProperty]
    public partial bool IsCurrent { get; set; }
}
