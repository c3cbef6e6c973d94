namespace GarteVia.Presentation.Pages;

/// <summary>One completed step of the history.</summary>
public sealed record HistoryRow(
    string When,
    string What,
    string Result);
