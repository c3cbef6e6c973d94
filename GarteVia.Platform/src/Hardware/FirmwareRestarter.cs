using System.Runtime.InteropServices;
using GarteVia.Core.Hardware;
using GarteVia.Platform.Engine;

namespace GarteVia.Platform.Hardware;

/// <summary>Restarts into the firmware's setup screens, which only UEFI firmware offers.</summary>
public sealed partial class FirmwareRestarter : IFirmwareRestarter
{
    // FIRMWARE_TYPE (winnt.h).
    private const int FirmwareTypeBios = 1, FirmwareTypeUefi = 2;

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetFirmwareType(out int type);

    public bool? IsSupported => IsUefi();

    /// <summary>True for UEFI, false for a legacy BIOS, null when Windows can't say.</summary>
    public static bool? IsUefi() => GetFirmwareType(out var type)
        ? type switch { FirmwareTypeUefi => true, FirmwareTypeBios => false, _ => null }
        : null;

    public Task<CommandResult> RestartToBiosAsync(CancellationToken cancellationToken) =>
        Task.Run(() => SystemCommand.Run("shutdown.exe", ["/r", "/fw", "/t", "0"], TimeSpan.FromSeconds(30), cancellationToken), cancellationToken);
}
