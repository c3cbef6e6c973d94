/*
 * Immutable drive record whose Health stays null unless it is set in an object initializer.
 */
using GarteVia.Core.Actions;

namespace GarteVia.Core.Hardware;

public sealed record PhysicalDrive(string Name, DriveMedia Media, DriveBus Bus, ulong SizeBytes)
{
    public DriveHealth? Health { get; init; }
}
