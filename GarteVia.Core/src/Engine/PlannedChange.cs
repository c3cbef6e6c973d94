namespace GarteVia.Core.Engine;

/// <summary>
/// One concrete change a plan will perform, phrased as text the preview/receipt/organizer can show without
/// knowing the adapter.
/// </summary>
/// <param name="Kind">"registry", "service", "security", "power", "schedule", "protection".</param>
/// <param name="Target">What it applies to, e.g. the value path or service name.</param>
/// <param name="Description">Plain text describing the change, e.g. "SearchboxTaskbarMode = 0".</param>
/// <param name="From">The value read from the user's machine before the change (null when unknown).</param>
/// <param name="To">The value the change will set (null when the change has no single scalar value).</param>
public sealed record PlannedChange(string Kind, string Target, string Description, string? From, string? To);
