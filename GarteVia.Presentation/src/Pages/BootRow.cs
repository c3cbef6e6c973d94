namespace GarteVia.Presentation.Pages;

// One boot, pre-formatted for display.
public sealed record BootRow(string When, string Total, string Parts);
