namespace GarteVia.Core.Timing;

/// <summary>
/// One Sleep(1) precision test, kept so two runs can be compared.
/// </summary>
/// <param name="WhenUtc">When the test finished.</param>
/// <param name="Tag">"Test", "Before" or "After".</param>
/// <param name="ResolutionMs">The timer resolution Windows reported at the end of the test, or null.</param>
/// <param name="Samples">Each Sleep(1), in ms.</param>
public sealed record TimerTestResult(DateTimeOffset WhenUtc, string? Tag, double? ResolutionMs, IReadOnlyList<double> Samples)
{
    /// <summary>Recomputed from Samples on every access.</summary>
    public TimerStatistics Statistics => TimerStatistics.From(Samples);
}
