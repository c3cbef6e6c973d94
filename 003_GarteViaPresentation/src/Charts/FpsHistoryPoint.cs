namespace GarteVia.Presentation.Charts;

/// <summary>One remembered measurement, as a point on the history chart.</summary>
public sealed record FpsHistoryPoint();
