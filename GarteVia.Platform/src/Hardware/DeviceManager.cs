using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using GarteVia.Core.Machine;
using GarteVia.Core.Scripting;

namespace GarteVia.Platform.Hardware;

/// <summary>
/// The device tree, read through the configuration manager (cfgmgr32); the power-management flag
/// from WMI's MSPower_DeviceEnable; changes through the PnP scripts, which read the result back.
/// </summary>
public sealed unsafe partial class DeviceManager(IPowerShellRunner powerShell) : IDeviceReader, IDeviceWriter
{
    /// <summary>
    /// BufferSmall is what a sizing call with no buffer returns, together with the length it needs.
    /// </summary>
    private const uint Success = 0, BufferSmall = 0x1A;
    private const uint DeviceDesc = 0x1, HardwareId = 0x2, CompatibleIds = 0x3, ServiceName = 0x5, ClassName = 0x8, FriendlyName = 0xD, Capabilities = 0x10;
    /// <summary>
    /// FilterPresent limits the id list to devices that are present. Removable is a capability bit.
    /// Started and HasProblem are status bits. ProblemDisabled is a problem code, compared whole
    /// rather than as a bit.
    /// </summary>
    private const uint FilterPresent = 0x100, Removable = 0x4, Started = 0x8, HasProblem = 0x400, ProblemDisabled = 0x16;
    private const int MaxDeviceIdLength = 200;

    // DEVPROPKEY (devpropdef.h), and the two keys read: the container and the name the bus reports.
    private struct PropertyKey
    {
        public Guid Category;
        public uint Id;
    }

    private static readonly PropertyKey ContainerId = new() { Category = new("8c7ed206-3f8a-4827-b3ab-ae9e1faefc6c"), Id = 2 };
    private static readonly PropertyKey BusReportedName = new() { Category = new("540b947e-8b40-45bc-a8a2-6a0b894cbda2"), Id = 4 };

    [LibraryImport("cfgmgr32.dll", EntryPoint = "CM_Locate_DevNodeW", StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint CM_Locate_DevNode(out uint node, string instanceId, uint flags);

    [LibraryImport("cfgmgr32.dll")]
    private static partial uint CM_Get_DevNode_Status(out uint status, out uint problem, uint node, uint flags);

    [LibraryImport("cfgmgr32.dll")]
    private static partial uint CM_Get_Parent(out uint parent, uint node, uint flags);

    [LibraryImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_IDW")]
    private static partial uint CM_Get_Device_ID(uint node, char* buffer, uint length, uint flags);

    [LibraryImport("cfgmgr32.dll", EntryPoint = "CM_Get_DevNode_Registry_PropertyW")]
    private static partial uint CM_Get_DevNode_Registry_Property(uint node, uint property, out uint type, byte* buffer, ref uint length, uint flags);

    [LibraryImport("cfgmgr32.dll", EntryPoint = "CM_Get_DevNode_PropertyW")]
    private static partial uint CM_Get_DevNode_Property(uint node, PropertyKey* key, out uint type, byte* buffer, ref uint length, uint flags);

    [LibraryImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_ID_List_SizeW")]
    private static partial uint CM_Get_Device_ID_List_Size(out uint length, char* filter, uint flags);

    [LibraryImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_ID_ListW")]
    private static partial uint CM_Get_Device_ID_List(char* filter, char* buffer, uint length, uint flags);

    /// <summary>
    /// A device WMI reports but that can't be located here keeps its row, with empty names, false
    /// flags and no parent.
    /// </summary>
    public IReadOnlyList<DevicePowerFacts> ListPowerManagedDevices() =>
        [.. WindowsSystemFactsSource.Wmi("SELECT InstanceName, Enable FROM MSPower_DeviceEnable", @"root\wmi").Select(row =>
        {
            var instanceName = WindowsSystemFactsSource.Get(row, "InstanceName") as string ?? string.Empty;
            // The WMI name is the PnP id with an instance number added: "X\Y_0" is "X\Y".
            var id = InstanceSuffix().Replace(instanceName, string.Empty);
            var node = Locate(id);
            return new DevicePowerFacts
            {
                InstanceName = instanceName,
                PnpInstanceId = id,
                FriendlyName = node is { } n ? Name(n) : string.Empty,
                Class = node is { } c ? Text(c, ClassName) : string.Empty,
                Removable = node is { } r && (Number(r, Capabilities) & Removable) != 0,
                InPcContainer = node is { } p && Container(p) == DeviceNode.PcContainer,
                ParentInstanceId = node is { } child ? Parent(child) : null,
                PowerSavingEnabled = WindowsSystemFactsSource.Get(row, "Enable") is true,
                Started = node is { } s && IsStarted(s),
            };
        })];

    /// <summary>
    /// Null when no row has that name (compared ignoring case), so "not found" stays distinct from
    /// "off".
    /// </summary>
    public bool? ReadPowerSaving(string instanceName) =>
        WindowsSystemFactsSource.Wmi("SELECT InstanceName, Enable FROM MSPower_DeviceEnable", @"root\wmi")
            .FirstOrDefault(row => string.Equals(WindowsSystemFactsSource.Get(row, "InstanceName") as string, instanceName, StringComparison.OrdinalIgnoreCase))
            is { } found ? WindowsSystemFactsSource.Get(found, "Enable") is true : null;

    public IReadOnlyList<DeviceFacts> ListDevices(string instanceIdPrefix)
    {
        // A failed script throws here, where the other script calls in this class return false
        // instead.
        var rows = Run(Scripts.DevicesRead, new JsonObject { ["prefix"] = instanceIdPrefix })
            ?? throw new InvalidOperationException("Couldn't list the devices.");
        return [.. rows.OfType<JsonObject>().Select(d => new DeviceFacts(
            d["instanceId"]?.GetValue<string>() ?? string.Empty,
            d["friendlyName"]?.GetValue<string>() ?? string.Empty,
            d["enabled"]?.GetValue<bool>() ?? false))];
    }

    public bool? ReadEnabled(string instanceId)
    {
        // A device that isn't connected can't be told.
        if (Locate(instanceId) is not { } node || CM_Get_DevNode_Status(out var status, out var problem, node, 0) != Success) return null;
        // Only the disabled problem code reads as off. A device with any other problem still reads
        // as enabled.
        return !((status & HasProblem) != 0 && problem == ProblemDisabled);
    }

    public IReadOnlyList<DeviceNode> ListDeviceTree()
    {
        // Two calls: first the size in characters, then the list itself. Each id ends in a NUL,
        // and the list ends in one more.
        if (CM_Get_Device_ID_List_Size(out var length, null, FilterPresent) != Success) return [];
        var buffer = new char[length];
        fixed (char* ids = buffer)
            if (CM_Get_Device_ID_List(null, ids, length, FilterPresent) != Success) return [];

        var tree = new List<DeviceNode>();
        // RemoveEmptyEntries drops the trailing NULs, so "A\0B\0\0" gives "A" and "B".
        foreach (var id in new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries))
        {
            // A device that went away between the listing and this lookup is skipped.
            if (Locate(id) is not { } node) continue;
            // A node with no parent, such as the root, gets an empty parent id rather than null.
            tree.Add(new DeviceNode(id, Parent(node) ?? string.Empty, Text(node, ServiceName), Text(node, ClassName), Name(node),
                Texts(node, HardwareId), Texts(node, CompatibleIds), (Number(node, Capabilities) & Removable) != 0,
                Container(node), IsStarted(node))
            {
                ProductName = Property(node, BusReportedName) is { } name ? Decode(name) : null,
            });
        }
        return tree;
    }

    /// <summary>
    /// True only when the script's first row reports the state asked for. A failed script, an empty
    /// result or a missing field gives false.
    /// </summary>
    public bool SetEnabled(string instanceId, bool enabled) =>
        Run(Scripts.DeviceSetEnabled, new JsonObject { ["instanceId"] = instanceId, ["enabled"] = enabled })?
            .FirstOrDefault()?["enabled"]?.GetValue<bool>() == enabled;

    /// <summary>The script waits for the device to come back; false when it didn't.</summary>
    public bool WritePowerSaving(string instanceName, bool enabled) =>
        Run(Scripts.DevicePowerSet, new JsonObject { ["instanceName"] = instanceName, ["enabled"] = enabled })?
            .FirstOrDefault()?["started"]?.GetValue<bool>() == true;

    /// <summary>The script's rows; null when it failed.</summary>
    private JsonArray? Run(PowerShellScript script, JsonObject args)
    {
        // Every script in this class gets the same 60-second limit.
        var result = powerShell.Run(script, args.ToJsonString(), TimeSpan.FromSeconds(60));
        // Output that parses to anything but a JSON array counts as a failure.
        return result.Succeeded && result.Json is { } json ? JsonNode.Parse(json) as JsonArray : null;
    }

    private static uint? Locate(string instanceId) =>
        CM_Locate_DevNode(out var node, instanceId, 0) == Success ? node : null;

    private static bool IsStarted(uint node) =>
        CM_Get_DevNode_Status(out var status, out _, node, 0) == Success && (status & Started) != 0;

    private static string? Parent(uint node)
    {
        if (CM_Get_Parent(out var parent, node, 0) != Success) return null;
        // Holds 200 characters plus one for the terminator. new string stops at the first NUL.
        var id = stackalloc char[MaxDeviceIdLength + 1];
        return CM_Get_Device_ID(parent, id, MaxDeviceIdLength + 1, 0) == Success ? new string(id) : null;
    }

    /// <summary>
    /// An empty or missing friendly name falls back to the device description.
    /// </summary>
    private static string Name(uint node) => Text(node, FriendlyName) is { Length: > 0 } friendly ? friendly : Text(node, DeviceDesc);

    /// <summary>
    /// Only a 16-byte value becomes a GUID. Any other length means no container.
    /// </summary>
    private static Guid? Container(uint node) => Property(node, ContainerId) is { Length: 16 } bytes ? new Guid(bytes) : null;

    private static string Text(uint node, uint property) => RegistryProperty(node, property) is { } bytes ? Decode(bytes) : string.Empty;

    /// <summary>
    /// A multi-string value split on NULs: two hardware ids give two entries, and a missing value
    /// gives none.
    /// </summary>
    private static IReadOnlyList<string> Texts(uint node, uint property) =>
        RegistryProperty(node, property) is { } bytes ? Encoding.Unicode.GetString(bytes).Split('\0', StringSplitOptions.RemoveEmptyEntries) : [];

    /// <summary>
    /// Read as a little-endian DWORD. Fewer than 4 bytes, or no value, reads as 0, so missing
    /// capabilities mean "not removable".
    /// </summary>
    private static uint Number(uint node, uint property) =>
        RegistryProperty(node, property) is { Length: >= 4 } bytes ? BitConverter.ToUInt32(bytes) : 0;

    /// <summary>
    /// Drops the terminator, so "Hub\0" becomes "Hub".
    /// </summary>
    private static string Decode(byte[] bytes) => Encoding.Unicode.GetString(bytes).TrimEnd('\0');

    /// <summary>A property from the device's registry keys; null when it has none. The first call asks for the size.</summary>
    private static byte[]? RegistryProperty(uint node, uint property)
    {
        uint length = 0;
        // The sizing call must fail with BufferSmall. Success, any other status, or a zero length
        // here means there is no value. "USB Hub" needs 16 bytes: 7 characters plus a NUL, two
        // bytes each.
        if (CM_Get_DevNode_Registry_Property(node, property, out _, null, ref length, 0) != BufferSmall || length == 0) return null;
        var buffer = new byte[length];
        // The second call gets exactly the length the first one reported.
        fixed (byte* data = buffer)
            return CM_Get_DevNode_Registry_Property(node, property, out _, data, ref length, 0) == Success ? buffer : null;
    }

    private static byte[]? Property(uint node, PropertyKey key)
    {
        uint length = 0;
        // The same two-step read as RegistryProperty, but keyed by a property key instead of a
        // registry property number.
        if (CM_Get_DevNode_Property(node, &key, out _, null, ref length, 0) != BufferSmall || length == 0) return null;
        var buffer = new byte[length];
        fixed (byte* data = buffer)
            return CM_Get_DevNode_Property(node, &key, out _, data, ref length, 0) == Success ? buffer : null;
    }

    /// <summary>
    /// Strips only a trailing underscore and digits: "X\Y_12" becomes "X\Y", while an "_12" earlier
    /// in the id stays.
    /// </summary>
    [GeneratedRegex(@"_\d+$")]
    private static partial Regex InstanceSuffix();
}
