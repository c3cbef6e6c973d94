namespace GarteVia.Core.Hardware;

/// <summary>How a drive is connected.</summary>
public enum DriveBus
{
    Unspecified,
    Sata,
    Nvme,
    Usb,
    Other,
}
