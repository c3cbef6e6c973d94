using CommunityToolkit.Mvvm.ComponentModel;

namespace GarteVia.Presentation.Pages;

/// <summary>One shortcut on the Keys tab: the crosshair it switches to, and its keys and pad buttons.</summary>
public sealed partial class CrosshairShortcutRow(int index, CrosshairTileViewModel tile, string? keys, string? pad, bool isLocked) : ObservableObject
{
    /// <summary>Its place in the saved shortcuts.</summary>
    public int Index { get; } = index;
    public CrosshairTileViewModel Tile { get; } = tile;
    public string? Keys { get; } = keys;
    public string? Pad { get; } = pad;

    /// <summary>Past the first shortcut while the plan is locked.</summary>
    public bool IsLocked { get; } = isLocked;

    [ObservableProperty]
    public partial bool IsCapturingKey { get; set; }

    [ObservableProperty]
    public partial bool IsCapturingPad { get; set; }
}
