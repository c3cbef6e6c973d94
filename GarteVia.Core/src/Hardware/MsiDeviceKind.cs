namespace GarteVia.Core.Hardware;

/// <summary>The kinds of device whose interrupt mode is shown, in the order they are listed.</summary>
public enum MsiDeviceKind
{
    Graphics,
    Audio,
    Network,
    Nvme,
    Sata,
    Usb,
}
