using System.Management;
using System.Runtime.InteropServices;
using GarteVia.Core.Machine;

namespace GarteVia.Platform.Engine;

/// <summary>
/// The boot configuration through the WMI BCD provider, element by numeric type, so nothing
/// depends on bcdedit's translated output. Only the export goes through bcdedit.
/// </summary>
public sealed class BootElements : IBootElementReader, IBootElementWriter
{
    public BcdElementReading? ReadCurrent(uint element, BcdValueType type) => Read(BcdElements.CurrentLoader, element, type);

    public BcdElementReading? Read(Guid objectId, uint element, BcdValueType type)
    {
        try
        {
            using var entry = Open(objectId);
            if (entry is null) return null;
            var id = Guid.Parse((string)entry["Id"]);
            using var inParams = entry.GetMethodParameters("GetElement");
            inParams["Type"] = element;
            ManagementBaseObject outParams;
            try { outParams = entry.InvokeMethod("GetElement", inParams, null); }
            catch (ManagementException ex) when (ex.ErrorCode == ManagementStatus.NotFound) { return new BcdElementReading(id, false, null, null); }
            using (outParams)
            {
                // An element the entry doesn't carry is a normal answer: Windows uses its default.
                if (outParams["ReturnValue"] is not true || outParams["Element"] is not ManagementBaseObject found)
                    return new BcdElementReading(id, false, null, null);
                return type == BcdValueType.Boolean
                    ? new BcdElementReading(id, true, null, (bool)found["Boolean"])
                    : new BcdElementReading(id, true, Convert.ToUInt64(found["Integer"], System.Globalization.CultureInfo.InvariantCulture), null);
            }
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void SetBoolean(Guid objectId, uint element, bool value) => Change(objectId, "SetBooleanElement", element, ("Boolean", value));

    public void SetInteger(Guid objectId, uint element, ulong value) => Change(objectId, "SetIntegerElement", element, ("Integer", value));

    public void Delete(Guid objectId, uint element) => Change(objectId, "DeleteElement", element, null);

    public void ExportStore(string file)
    {
        var result = SystemCommand.Run("bcdedit.exe", ["/export", file], TimeSpan.FromSeconds(60));
        if (!result.Succeeded) throw new InvalidOperationException($"bcdedit /export failed: {result.Output}");
    }

    private static void Change(Guid objectId, string method, uint element, (string Name, object Value)? value)
    {
        using var entry = Open(objectId) ?? throw new InvalidOperationException($"The boot entry {objectId:B} wasn't found.");
        using var inParams = entry.GetMethodParameters(method);
        inParams["Type"] = element;
        if (value is { } v) inParams[v.Name] = v.Value;
        using var outParams = entry.InvokeMethod(method, inParams, null);
        if (outParams["ReturnValue"] is not true)
            throw new InvalidOperationException($"Windows refused to change boot setting 0x{element:X8}.");
    }

    /// <summary>The boot entry in the system store; null when there is none with that id.</summary>
    private static ManagementObject? Open(Guid objectId)
    {
        // Privileges on: reading and changing the system store needs the backup and restore ones.
        var scope = new ManagementScope(@"root\WMI", new ConnectionOptions { Impersonation = ImpersonationLevel.Impersonate, EnablePrivileges = true });
        // An empty file path is the system store.
        using var store = new ManagementObject(scope, new ManagementPath("BcdStore.FilePath=\"\""), null);
        using var inParams = store.GetMethodParameters("OpenObject");
        inParams["Id"] = objectId.ToString("B");
        using var outParams = store.InvokeMethod("OpenObject", inParams, null);
        if (outParams["ReturnValue"] is not true || outParams["Object"] is not ManagementBaseObject found) return null;
        // The provider's own path for the entry, so its methods can be called.
        return new ManagementObject(scope, new ManagementPath((string)found["__RELPATH"]), null);
    }
}
