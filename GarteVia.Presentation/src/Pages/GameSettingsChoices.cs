/*
 * Immutable records pair display text with a settings value, a form, or a current-versus-new row.
 */
using GarteVia.Presentation.Services;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

public sealed record GameChoice(string Label, int? Value)
{
    /// <summary>
    /// ToString returns Label so bound lists show the text, and Value may be null.
    /// </summary>
    public override string ToString() => Label;
}

public sealed record GameDiffRow(string Setting, string Current, string New);

public sealed record GamePick(string Name, GameFileFormViewModel Form)
{
    public override string ToString() => Name;
}
