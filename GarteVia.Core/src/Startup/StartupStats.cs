/*
 * Immutable records for per-boot timings, and a boot list with a default-false admin flag.
 */
namespace GarteVia.Core.Startup;

public sealed record BootRecord(DateTimeOffset When, TimeSpan Total, TimeSpan ToDesktop, TimeSpan AfterDesktop);

public sealed record BootReadResult(IReadOnlyList<BootRecord> Boots, bool NeedsAdmin = false);
