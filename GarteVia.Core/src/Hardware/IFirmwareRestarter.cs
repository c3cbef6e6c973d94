namespace GarteVia.Core.Hardware;

/// <summary>Restarts the PC straight into its BIOS (firmware) setup.</summary>
public interface IFirmwareRestarter
{
    /// <summary>False when the firmware can't be restarted into (a legacy BIOS); null when not known.</summary>
    bool? IsSupported { get; }

    Task<CommandResult> RestartToBiosAsync(CancellationToken cancellationToken);
}
