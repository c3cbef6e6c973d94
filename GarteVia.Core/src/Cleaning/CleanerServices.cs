using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Cleaning;

/// <summary>
/// What a cleaning target needs, named at its root. <b>Guard and Walker are
/// required, not optional</b>.
/// </summary>
public sealed record CleanerServices(
    IFileReader Files,
    CleanupPathGuard Guard,
    CleanerWalker Walker,
    IServicingState Servicing);
