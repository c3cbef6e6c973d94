using CommunityToolkit.Mvvm.Input;
using GarteVia.Core.Crosshair;

namespace GarteVia.Presentation.Pages;

/// <summary>One layer in the designer's list; selecting it or hiding it goes back to the page by index.</summary>
public sealed partial class CrosshairLayerRow(int index, string name, string icon, CrosshairLayer layer, bool isSelected, Action<int> select, Action<int> toggleVisible)
{
    public int Index { get; } = index;
    public string Name { get; } = name;
    public string Icon { get; } = icon;
    public CrosshairLayer Layer { get; } = layer;
    public bool IsSelected { get; } = isSelected;

    [RelayCommand]
    private void Select() => select(Index);

    [RelayCommand]
    private void ToggleVisible() => toggleVisible(Index);
}
