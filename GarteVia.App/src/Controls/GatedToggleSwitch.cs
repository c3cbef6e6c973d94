using Wpf.Ui.Controls;

namespace GarteVia.App.Controls;

/// <summary>Toggle switch whose knob never flips on a click by itself, so a double-click cannot send the same change twice.</summary>
public sealed class GatedToggleSwitch : ToggleSwitch
{
    /// <summary>
    /// Reuses the ToggleSwitch theme style, since the derived type would not find a style keyed by
    /// the base type.
    /// </summary>
    public GatedToggleSwitch() => SetResourceReference(StyleProperty, typeof(ToggleSwitch));

    /// <summary>Cancels the click-driven flip; programmatic IsChecked changes still go through, so the knob follows the real state.</summary>
    protected override void OnToggle()
    {
    }
}
