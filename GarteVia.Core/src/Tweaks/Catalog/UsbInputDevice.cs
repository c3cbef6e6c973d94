using GarteVia.Core.Machine;

namespace GarteVia.Core.Tweaks.Catalog;

// One or more USB nodes on a game peripheral.
public sealed record UsbInputDevice(string Name, UsbInputKind Kind, IReadOnlyList<DevicePowerFacts> PowerNodes, IReadOnlyList<DeviceNode> GameNodes);
