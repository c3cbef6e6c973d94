using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>One folder in a tile's Add to menu, checked when the tile is in it.</summary>
public sealed partial class CrosshairFolderChoice(string id, string name, bool isIn, Action<string> toggle)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public bool IsIn { get; } = isIn;

    /// <summary>Puts the tile in the folder, or takes it back out.</summary>
    [RelayCommand]
    private void Toggle() => toggle(Id);
}
