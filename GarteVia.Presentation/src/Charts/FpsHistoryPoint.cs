namespace GarteVia.Presentation.Charts;

/// <summary>One remembered measurement, as a point on the history chart.</summary>
/// <param name="AverageFps">the run's average FPS.</param>
/// <param name="Low1Fps">the run's 1% low.</param>
/// <param name="IsBefore">whether it was measured before optimising (drawn hollow).</param>
/// <param name="When">the day, as the axis shows it.</param>
public sealed record FpsHistoryPoint(double AverageFps, double Low1Fps, bool IsBefore, string When);
