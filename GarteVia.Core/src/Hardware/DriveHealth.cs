/*
 * Immutable health snapshot with a required status; every metric is optional and defaults to null
 * when not given.
 */
namespace GarteVia.Core.Hardware;

public sealed record DriveHealth(
    DriveHealthStatus Status,
    int? WearPercent = null,
    int? TemperatureC = null,
    long? UncorrectedErrors = null,
    int? PowerOnHours = null);
