using GarteVia.Core.Machine;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// The read-only side of the input tweaks: find the gameplay-device classes that have a
/// removable, standalone ancestor, and name each one.
/// </summary>
public static class InputDevices
{
    /// <summary>Hardware id of a HID game controller collection.</summary>
    public const string GameCollection = "HID_DEVICE_SYSTEM_GAME";
    /// <summary>
    /// Hardware id of a HID mouse collection; matching it, or the keyboard id, marks a physical
    /// device as keyboard-or-mouse.
    /// </summary>
    public const string MouseCollection = "HID_DEVICE_SYSTEM_MOUSE";
    public const string KeyboardCollection = "HID_DEVICE_SYSTEM_KEYBOARD";
    /// <summary>
    /// Any child collection whose hardware id starts with this prefix marks the physical device as
    /// a pen or touch digitizer, and the whole device is skipped.
    /// </summary>
    public const string DigitizerPrefix = "HID_DEVICE_UP:000D";

    /// <summary>Compatible ids that mark an XInput (XUSB) or GIP controller.</summary>
    private static readonly string[] XInputCompatible = new[] { "USB\\MS_COMP_XUSB10", "USB\\MS_COMP_XGIP10" };

    /// <summary>
    /// Enumerator prefixes under which no physical port can be claimed; a driver path that
    /// reaches one of them is rejected.
    /// </summary>
    private static readonly string[] Unsafe = new[]
    {
        "ROOT\\",   // root-enumerated devices
        "SWD\\",    // software devices
        "BTHENUM\\", "BTHLEDEVICE\\", "BTHHFENUM\\", // Bluetooth
        "ACPI\\",   // firmware-enumerated devices
        "I2C\\", "UMB\\" // internal buses
    };

    /// <summary>
    /// Returns one entry per removable, non-PC-container physical USB device that carries a
    /// controller or keyboard/mouse function; an empty tree gives an empty list.
    /// </summary>
    public static IReadOnlyList<UsbInputDevice> Find(
        IReadOnlyList<DeviceNode> tree, IReadOnlyList<DevicePowerFacts> power)
    {
        ArgumentNullException.ThrowIfNull(tree);
        ArgumentNullException.ThrowIfNull(power);

        // Duplicate instance ids keep only their first node, so a repeated entry cannot make
        // ToDictionary throw.
        var byId = tree.GroupBy(n => n.InstanceId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var children = tree.Where(n => n.ParentId is not null)
            .ToLookup(n => n.ParentId!, StringComparer.OrdinalIgnoreCase);
        var managed = power.GroupBy(p => p.PnpInstanceId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var classified = new List<(DeviceNode Physical, DeviceNode Function, bool Controller, bool KeyboardMouse, bool Digitizer)>();
        foreach (var function in tree.Where(IsHidUsbFunction))
        {
            var physical = PhysicalDevice(function, byId);
            if (physical is null)
            {
                continue;
            }
            // Only HID-enumerated children count; their hardware ids decide the function's class.
            var ids = children[function.InstanceId]
                .Where(c => c.InstanceId.StartsWith("HID\\", StringComparison.OrdinalIgnoreCase))
                .SelectMany(c => c.HardwareIds).ToList();
            bool controller = ids.Any(i => i.Equals(GameCollection, StringComparison.OrdinalIgnoreCase))
                || function.InstanceId.Contains("&IG_", StringComparison.OrdinalIgnoreCase);
            bool keyboardMouse = ids.Any(i =>
                i.Equals(MouseCollection, StringComparison.OrdinalIgnoreCase)
                || i.Equals(KeyboardCollection, StringComparison.OrdinalIgnoreCase));
            bool digitizer = ids.Any(i => i.StartsWith(DigitizerPrefix, StringComparison.OrdinalIgnoreCase));
            classified.Add((physical, function, controller, keyboardMouse, digitizer));
        }

        var drivable = new List<UsbInputDevice>();
        // Functions are grouped by physical device so that a composite device yields one entry,
        // not one per interface.
        foreach (var group in classified.GroupBy(f => f.Physical.InstanceId, StringComparer.OrdinalIgnoreCase))
        {
            var physical = group.First().Physical;
            // Non-removable devices, and devices inside the PC's own container, are never planned.
            if (!physical.Removable || physical.InPcContainer)
            {
                continue;
            }
            // One digitizer function is enough to exclude the whole physical device, even if it
            // also carries a mouse collection.
            if (group.Any(f => f.Digitizer))
            {
                continue;
            }

            UsbInputKind kind;
            List<DeviceNode> functions;
            // Controller wins over keyboard/mouse: a pad that also exposes a mouse collection is
            // treated only as a controller.
            if (physical.CompatibleIds.Concat(group.SelectMany(f => f.Function.CompatibleIds))
                    .Any(c => XInputCompatible.Any(x => c.StartsWith(x, StringComparison.OrdinalIgnoreCase)))
                || group.Any(f => f.Controller))
            {
                kind = UsbInputKind.Controller;
                // For an XInput device with no game collection, this list may be empty, leaving
                // the entry with no power nodes.
                functions = group.Where(f => f.Controller).Select(f => f.Function).ToList();
            }
            else if (group.Any(f => f.KeyboardMouse))
            {
                kind = UsbInputKind.KeyboardMouse;
                functions = group.Where(f => f.KeyboardMouse).Select(f => f.Function).ToList();
            }
            else
            {
                continue;
            }

            // Functions with no power-managed entry are dropped here rather than failing.
            var powerNodes = functions.Select(n => managed.GetValueOrDefault(n.InstanceId)).OfType<DevicePowerFacts>().ToList();
            drivable.Add(new UsbInputDevice(
                physical.DisplayName, kind, powerNodes,
                kind == UsbInputKind.Controller ? functions : new List<DeviceNode>()));
        }
        return drivable;
    }

    /// <summary>A USB function the HID stack claims: what the mouse and keyboard drivers are bound to.</summary>
    private static bool IsHidUsbFunction(DeviceNode n) =>
        n.InstanceId.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase)
        && string.Equals(n.Service, "HidUsb", StringComparison.OrdinalIgnoreCase);

    /// <summary>A hub (root or external).</summary>
    private static bool IsHub(DeviceNode n) =>
        n.InstanceId.StartsWith("USB\\ROOT_HUB", StringComparison.OrdinalIgnoreCase)
        || n.Service.Equals("USBHUB3", StringComparison.OrdinalIgnoreCase)
        || n.Service.Equals("usbhub", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Walks up the parents of a function (at most 16 steps) and returns the first device found
    /// below a hub, provided the chain reaches a root hub whose parent is a PCI device; null where
    /// an unsafe enumerator is met, a parent is missing, or no such root hub is reached.
    /// </summary>
    private static DeviceNode? PhysicalDevice(DeviceNode function, Dictionary<string, DeviceNode> byId)
    {
        var current = function;
        DeviceNode? firstBelowHub = null;
        // Sixteen steps bound the walk so a parent cycle in the tree cannot loop forever.
        for (int guard = 0; guard < 16; guard++)
        {
            if (Unsafe.Any(u => current.InstanceId.StartsWith(u, StringComparison.OrdinalIgnoreCase)))
            {
                return null;
            }
            if (current.ParentId is null || !byId.TryGetValue(current.ParentId, out var parent))
            {
                return null;
            }
            // The first node directly under any hub is kept: for a function behind an external hub
            // this is the device, not the hub.
            if (firstBelowHub is null && IsHub(parent))
            {
                firstBelowHub = current;
            }
            if (parent.InstanceId.StartsWith("USB\\ROOT_HUB", StringComparison.OrdinalIgnoreCase))
            {
                // A root hub not under a PCI device, such as a virtual host controller, rejects
                // the whole chain.
                return parent.ParentId is not null
                    && parent.ParentId.StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase)
                        ? firstBelowHub
                        : null;
            }
            current = parent;
        }
        return null;
    }
}
