using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>One chip above the library; picking it filters the library by its key.</summary>
public sealed partial class CrosshairFilterChip(string key, string label, string? icon, Func<string> current, Action<string> pick)
{
    public string Key { get; } = key;
    public string Label { get; } = label;
    public string? Icon { get; } = icon;

    /// <summary>Whether the library is on this chip's filter.</summary>
    public bool IsSelected => current() == Key;

    [RelayCommand]
    private void Pick() => pick(Key);
}
