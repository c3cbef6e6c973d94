namespace GarteVia.Presentation.Pages;

/// <summary>One row of the change log.</summary>
public sealed record ChangeRow(
    string When,
    string Tweak,
    string Setting,
    string Original,
    string New,
    string Now);
