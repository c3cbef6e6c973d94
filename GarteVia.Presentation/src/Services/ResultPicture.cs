using GarteVia.Presentation.Pages;

namespace GarteVia.Presentation.Services;

/// <summary>
/// A measured result as plain text: the title, the game, when it was
/// measured, the measured lines, the PC line and the footnote.
/// </summary>
public sealed record ResultPicture(string Title, string Game, string When,
    IReadOnlyList<MeasureLine> Lines, string Pc, string Footnote);
