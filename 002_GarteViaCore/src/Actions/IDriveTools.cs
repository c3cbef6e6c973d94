namespace GarteVia.Core.Actions;

/// <summary>Windows' own drive optimiser.</summary>
public interface IDriveTools
{
    /// <summary>Optimises the drive the way Windows would for its media; false when it failed.</summary>
    bool Optimise(FixedDrive drive, CancellationToken cancellationToken);
}
