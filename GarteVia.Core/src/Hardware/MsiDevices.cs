using GarteVia.Core.Abstractions;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Hardware;

/// <summary>Finds the devices with MSI.</summary>
public static class MsiDevices
{
    /// <summary>Where the PCI devices are.</summary>
    public const string PciRoot = @"HKLM\SYSTEM\CurrentControlSet\Enum\PCI";

    /// <summary>The subkey holding a device's MSI settings.</summary>
    public const string MsiSuffix = @"Device Parameters\Interrupt Management\MessageSignaledInterruptProperties";

    /// <summary>The subkey holding a device's interrupt priority.</summary>
    public const string PrioritySuffix = @"Device Parameters\Interrupt Management\Affinity Policy";

    // Display, Audio, Network adapter, NVMe disk, SATA AHCI, USB host.
    private static readonly Dictionary<Guid, MsiDeviceKind> Classes = new()
    {
        [new("4d36e968-e325-11ce-bfc1-08002be10318")] = MsiDeviceKind.Graphics,
        [new("4d36e96c-e325-11ce-bfc1-08002be10318")] = MsiDeviceKind.Audio,
        [new("4d36e972-e325-11ce-bfc1-08002be10318")] = MsiDeviceKind.Network,
        [new("4d36e97b-e325-11ce-bfc1-08002be10318")] = MsiDeviceKind.Nvme,
        [new("4d36e96a-e325-11ce-bfc1-08002be10318")] = MsiDeviceKind.Sata,
        [new("36fc9e60-c465-11cf-8056-444553540000")] = MsiDeviceKind.Usb,
    };

    /// <summary>The devices of the MSI-capable classes, sorted by kind and then name.</summary>
    public static IReadOnlyList<MsiDevice> List(IRegistryReader registry)
    {
        ArgumentNullException.ThrowIfNull(registry);
        var pciKey = RegistryPath.Parse(PciRoot, RegistryViewKind.Native64);
        var devices = new List<MsiDevice>();
        foreach (var vendor in registry.GetSubKeyNames(pciKey))
        {
            // Each vendor key holds one subkey per device instance, so a device's key sits two
            // levels below the PCI root.
            foreach (var instance in registry.GetSubKeyNames(Child(pciKey, vendor)))
            {
                var device = Child(Child(pciKey, vendor), instance);
                // Devices without a bound driver are skipped.
                if (Str(registry, device, "ClassGUID") is not { } clsid
                    || !Guid.TryParse(clsid, out var clsidGuid)
                    || !Classes.TryGetValue(clsidGuid, out var kind)
                    || Str(registry, device, "Driver") is null) continue;
                // The ID is rebuilt from the two key names, so it always has the form
                // PCI\vendor\instance even when the device's own values say otherwise.
                devices.Add(new(
                    $@"PCI\{vendor}\{instance}",
                    Name(Str(registry, device, "FriendlyName") ?? Str(registry, device, "DeviceDesc") ?? vendor),
                    kind,
                    // An unset MSISupported means the driver default; 0 is an explicit off.
                    (DWord(registry, Child(device, MsiSuffix), "MSISupported") is { } supported) ? supported != 0 : null,
                    DWord(registry, Child(device, MsiSuffix), "MessageNumberLimit"),
                    DWord(registry, Child(device, PrioritySuffix), "DevicePriority")));
            }
        }
        // Devices are grouped by the MsiDeviceKind enum's declared order, then by name ignoring
        // case in the current culture, so reordering the enum members changes the on-screen
        // grouping.
        return devices.OrderBy(device => device.Kind).ThenBy(device => device.Name, StringComparer.CurrentCultureIgnoreCase).ToList().AsReadOnly();
    }

    /// <summary>The device's name as shown on screen: the part after the last semicolon in a <c>DeviceDesc</c> like <c>pci.inf,%PCI\VEN_10DE&amp;DEV_2684...%;NVIDIA GeForce RTX 4090</c>.</summary>
    /// <param name="raw">The registry value.</param>
    public static string Name(string raw)
    {
        ArgumentNullException.ThrowIfNull(raw);
        // Only the last semicolon counts, so a name with no semicolon is kept whole and a trailing
        // semicolon leaves an empty name.
        var semicolon = raw.LastIndexOf(';');
        return (semicolon >= 0 ? raw[(semicolon + 1)..] : raw).Trim();
    }

    /// <summary>
    /// The child keeps the parent's root and 64-bit view and only extends the subkey path, so every
    /// lookup stays in the native view.
    /// </summary>
    private static RegistryPath Child(RegistryPath parent, string sub) => new(parent.Root, $@"{parent.SubKey}\{sub}", parent.View);

    /// <summary>
    /// Both plain and expandable strings are returned as stored; any other value type counts as
    /// absent.
    /// </summary>
    private static string? Str(IRegistryReader registry, RegistryPath key, string name)
        => registry.Read(key, name).Value switch
        {
            RegistryValue.Str s => s.Value,
            RegistryValue.ExpandStr e => e.Value,
            _ => null,
        };

    /// <summary>
    /// A value stored as any type other than DWORD reads as unset, the same as a missing value.
    /// </summary>
    private static uint? DWord(IRegistryReader registry, RegistryPath key, string name) => registry.Read(key, name).Value is RegistryValue.DWord d ? d.Value : null;
}
