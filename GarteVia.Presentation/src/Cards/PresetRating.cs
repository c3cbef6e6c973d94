namespace GarteVia.Presentation.Cards;

/// <summary>
/// One plain-English reading of a preset, drawn under its name so a player can pick without having
/// to memorise the acronyms. A rating shows either <see cref="Dots"/> or a short <see cref="Value"/>;
/// never both.
/// </summary>
public sealed record PresetRating(string Icon, string Label, int Dots = 0, string? Value = null, ChipTone Tone = ChipTone.Neutral)
{
    /// <summary>True when this rating is drawn as a dot scale rather than a word.</summary>
    public bool ShowsDots => Value is null;

    /// <summary>True for the readings that are a number or word rather than a dot scale.</summary>
    public bool HasValue => Value is not null;
}

/// <summary>
/// The readings gathered from one preset, together with whether it is the one currently in use.
/// </summary>
public sealed record PresetFacts(IReadOnlyList<PresetRating> Rows, bool? IsThisOne = null);
