/*
 * Immutable records holding display-ready measurement data: selectable targets and durations,
 * result lines with an optional change and flags, and history rows of preformatted strings.
 */
namespace GarteVia.Presentation.Pages;

public sealed record MeasureTarget(string Name, string Program)
{
    /// <summary>
    /// Text rendering shows only Name, leaving Program hidden.
    /// </summary>
    public override string ToString() => Name;
}

public sealed record MeasureLength(string Label, int Seconds)
{
    public override string ToString() => Label;
}

public sealed record MeasureLine(
    string Label,
    string Value,
    string? Change = null,
    bool Better = false,
    bool Worse = false);

public sealed record MeasureHistoryRow(
    string When,
    string Game,
    string Label,
    string Fps,
    string Low);
