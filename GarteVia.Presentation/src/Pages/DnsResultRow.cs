/*
 * Holds one DNS result for display: its name, text, bar value, and current and fastest flags.
 */
namespace GarteVia.Presentation.Pages;

public sealed record DnsResultRow(string Name, string Text, double Bar, bool IsCurrent, bool IsFastest);
