namespace GarteVia.Core.Actions;

/// <summary>Windows' own drive optimiser.</summary>
public interface IDriveTools
{
    /// <summary>The internal drives the optimiser can work on.</summary>
    IReadOnlyList<FixedDrive> ListDrives();

    /// <summary>When Windows last optimised the drive itself; null when it doesn't say.</summary>
    DateTimeOffset? WindowsLastRun(FixedDrive drive);

    /// <summary>Optimises the drive the way Windows would for its media; false when it failed.</summary>
    bool Optimise(FixedDrive drive, CancellationToken cancellationToken);
}
