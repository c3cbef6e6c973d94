using GarteVia.Core.Tweaks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GarteVia.Presentation.Cards;

/// <summary>One row inside a multi-select tweak card: a tick-able label for a <see cref="TweakChoiceValue"/>.</summary>
public sealed partial class ChoiceItem : ObservableObject
{
    public ChoiceItem(TweakChoiceValue value)
    {
        Value = value;
        // The field is set directly rather than through the IsChecked property, so no change
        // notification fires during construction.
        _isChecked = !value.StartsUnticked;
    }

    public TweakChoiceValue Value { get; }
    /// <summary>
    /// Each read looks the label up again through Loc.T.
    /// </summary>
    public string Label => Core.Localization.Loc.T(Value.Label);
    public string Detail => Value.Value;

    [ObservableProperty] private bool _isChecked;
}
