namespace GarteVia.Presentation.Pages;

/// <summary>One line of the game hub's summary: a label and its value.</summary>
public sealed record GameHubLine(string Label, string Value);
