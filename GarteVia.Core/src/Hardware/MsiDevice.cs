namespace GarteVia.Core.Hardware;

/// <summary>One device with Message Signaled Interrupts.</summary>
/// <param name="InstanceId">The PCI instance ID, for example <c>PCI\VEN_10DE&amp;DEV_2684&amp;SUBSYS_...\...</c>.</param>
/// <param name="Name">The friendly name.</param>
/// <param name="Kind">The device's role.</param>
/// <param name="MsiSupported"><see langword="true"/> if MSI is on, <see langword="false"/> if it's off, <see langword="null"/> if the driver has made no choice.</param>
/// <param name="MessageLimit">The cap on allocated messages; <see langword="null"/> if the driver has made no choice.</param>
/// <param name="Priority">The interrupt priority; <see langword="null"/> for driver-default.</param>
public sealed record MsiDevice(
    string InstanceId,
    string Name,
    MsiDeviceKind Kind,
    bool? MsiSupported,
    uint? MessageLimit,
    uint? Priority)
{
    /// <summary>The localized device-class name.</summary>
    public string KindText => Kind switch
    {
        MsiDeviceKind.Graphics => Localization.Loc.T("Graphics"),
        MsiDeviceKind.Audio => Localization.Loc.T("Audio"),
        MsiDeviceKind.Network => Localization.Loc.T("Network"),
        MsiDeviceKind.Nvme => Localization.Loc.T("NVMe storage"),
        MsiDeviceKind.Sata => Localization.Loc.T("SATA storage"),
        _ => Localization.Loc.T("USB controller"),
    };

    /// <summary>The MSI setting's localized text: <c>On</c>, <c>Off</c>, or <c>Driver default</c>.</summary>
    public string MsiText => MsiSupported switch
    {
        true => Localization.Loc.T("On"),
        false => Localization.Loc.T("Off"),
        null => Localization.Loc.T("Driver default"),
    };

    /// <summary>The interrupt-priority localized text: <c>Low</c>, <c>Normal</c>, <c>High</c>, or <c>Undefined</c>.</summary>
    public string PriorityText => Priority switch
    {
        1 => Localization.Loc.T("Low"),
        2 => Localization.Loc.T("Normal"),
        3 => Localization.Loc.T("High"),
        _ => Localization.Loc.T("Undefined"),
    };
}
