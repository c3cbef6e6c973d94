namespace GarteVia.Presentation.Cards;

/// <summary>A small coloured label with an icon and a tooltip.</summary>
public sealed record CardChip(string Icon, ChipTone Tone, string Tooltip);

/// <summary>A text pill whose kind marks it as a warning or as new.</summary>
public sealed record Chip(string Text, ChipKind Kind)
{
    /// <summary>
    /// A chip of any other kind gets neither flag, so IsWarning and IsNew are never both true.
    /// </summary>
    public bool IsWarning => Kind == ChipKind.Warning;
    public bool IsNew => Kind == ChipKind.New;
}
