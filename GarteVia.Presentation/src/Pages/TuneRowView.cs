/*
 * Immutable row of five preformatted display strings plus a best-row flag.
 */
namespace GarteVia.Presentation.Pages;

public sealed record TuneRowView(string Requested, string Reported, string Average, string Jitter, string Score, bool IsBest);
