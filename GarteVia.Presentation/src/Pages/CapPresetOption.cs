using GarteVia.Core.Games;

namespace GarteVia.Presentation.Pages;

/// <summary>One preset entry in the FPS cap preset selector.</summary>
public sealed record CapPresetOption(
    CapPreset Preset,
    string Label)
{
    /// <summary>
    /// The selector shows the label as the entry's text.
    /// </summary>
    public override string ToString() => Label;
}
