using GarteVia.Core.Abstractions;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Hardware;

/// <summary>The driver an adapter is using, read from the class key of its device.</summary>
public sealed record AdapterDriverInfo(string Version, string Provider);

/// <summary>Finds the driver of one adapter from the registry Windows keeps for each device.</summary>
public static class AdapterDriver
{
    /// <summary>The device class of network adapters, under which each adapter's driver has its own numbered key.</summary>
    public const string NetClassGuid = "{4d36e972-e325-11ce-bfc1-08002be10318}";

    /// <summary>Returns null when the adapter has no usable path, its driver is not in that class, or the class key is missing.</summary>
    public static AdapterDriverInfo? Read(IRegistryReader registry, AdapterInfo adapter)
    {
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(adapter);

        var pnp = adapter.PnpDeviceId;
        if (pnp is not { Length: > 0 })
        {
            return null;
        }

        var parts = pnp.Split('\\');
        // Exactly three non-empty parts are required, and "." or ".." are refused, so the device
        // ID cannot climb out of the Enum key.
        if (parts is not [_, _, _] || parts.Any(s => s is "" or "." or ".."))
        {
            return null;
        }

        var enumKey = new RegistryPath(GpuDriverKeys.EnumRoot.Root, $"{GpuDriverKeys.EnumRoot.SubKey}\\{parts[0]}\\{parts[1]}\\{parts[2]}", RegistryViewKind.Native64);
        // The Driver value must have the form "{class guid}\\nnnn" with four ASCII digits, and its
        // class must be the network class.
        if (registry.Read(enumKey, "Driver").Value is not RegistryValue.Str { Value: var driverId }
            || driverId.Split('\\') is not [var guid, var instance]
            || !string.Equals(guid, NetClassGuid, StringComparison.OrdinalIgnoreCase)
            || instance.Length != 4
            || !instance.All(char.IsAsciiDigit))
        {
            return null;
        }

        var classKey = RegistryPath.Parse(
            $"HKLM\\SYSTEM\\CurrentControlSet\\Control\\Class\\{NetClassGuid}\\{instance}", RegistryViewKind.Native64);

        if (!registry.KeyExists(classKey))
        {
            return null;
        }

        // Either value may be null despite the types when it is missing, empty or not a string.
        return new AdapterDriverInfo(
            Version: Text(registry, classKey, "DriverVersion")!,
            Provider: Text(registry, classKey, "ProviderName")!);

        static string? Text(IRegistryReader r, RegistryPath key, string name)
            => r.Read(key, name).Value is RegistryValue.Str { Value.Length: > 0 } t ? t.Value : null;
    }
}
