using GarteVia.Core.Abstractions;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Hardware;

/// <summary>An adapter's driver class key, found by walking its own PnP enum entry.</summary>
public sealed record GpuDriverKey(
    GpuInfo Gpu,
    RegistryPath ClassKey,
    string? DriverVersion,
    string? DriverDate,
    string? Provider)
{
    /// <summary>The "0000"-style instance under the class.</summary>
    public string Instance => ClassKey.SubKey[(ClassKey.SubKey.LastIndexOf('\\') + 1)..];
}

/// <summary>Locates a graphics driver's class key from its PnP device instance ID, read off the adapter itself.</summary>
public static class GpuDriverKeys
{
    public static readonly RegistryPath ClassRoot = RegistryPath.Parse(
        @"HKLM\SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}",
        RegistryViewKind.Native64);

    /// <summary>The PnP enumeration tree; each instance lists the driver class its function is installed from.</summary>
    public static readonly RegistryPath EnumRoot = RegistryPath.Parse(@"HKLM\SYSTEM\CurrentControlSet\Enum", RegistryViewKind.Native64);

    public const string DisplayClassGuid = "{4d36e968-e325-11ce-bfc1-08002be10318}";

    /// <summary>
    /// The adapter's <c>Driver</c> value names its own display class and instance, so the key is
    /// found straight from the adapter. The class key must exist and its <c>MatchingDeviceId</c>
    /// must match the adapter before it is used.
    /// </summary>
    public static GpuDriverKey? Find(IRegistryReader registry, GpuInfo gpu)
    {
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(gpu);
        string? pnp = gpu.PnpDeviceId;
        // Only PCI device IDs are used; any other bus returns null.
        if (pnp is not { Length: > 0 } || !pnp.StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase)) return null;
        string[] parts = pnp.Split('\\');
        // The ID must split into exactly three non-empty parts, and "." or ".." are refused so the
        // built path stays under the Enum tree.
        if (parts is not [_, { Length: > 0 } vendor, { Length: > 0 } device] || parts.Any(s => s.Length == 0 || s is "." or "..")) return null;
        // The Enum path is rebuilt from the three validated parts, in the 64-bit view like the
        // class root.
        RegistryPath enumKey = new(EnumRoot.Root, $@"{EnumRoot.SubKey}\{parts[0]}\{parts[1]}\{parts[2]}", RegistryViewKind.Native64);
        if (registry.Read(enumKey, "Driver").Value is not RegistryValue.Str driver) return null;
        string[] target = driver.Value.Split('\\');
        // Driver must read "{display class GUID}\NNNN" with four digits; a value under another
        // class or with a longer path is refused.
        if (target is not [{ } guid, { Length: 4 } instance] || !string.Equals(guid, DisplayClassGuid, StringComparison.OrdinalIgnoreCase)
            || !instance.All(char.IsAsciiDigit)) return null;
        // The class key is built from the validated instance only, so the GUID in the value never
        // steers the path.
        RegistryPath classKey = ClassRoot.Child(instance);
        // The key must exist and its MatchingDeviceId must be a case-insensitive prefix of the
        // adapter's enumerator and hardware ID, so a stale or foreign instance is not used.
        if (!registry.KeyExists(classKey) || registry.Read(classKey, "MatchingDeviceId").Value is not RegistryValue.Str match
            || match.Value is not { Length: > 0 } matched
            || !$@"{parts[0]}\{parts[1]}".StartsWith(matched, StringComparison.OrdinalIgnoreCase)) return null;
        return new GpuDriverKey(gpu, classKey,
            Text(registry, classKey, "DriverVersion"), Text(registry, classKey, "DriverDate"), Text(registry, classKey, "ProviderName"));
    }

    /// <summary>Every physical NVIDIA adapter's key.</summary>
    public static IReadOnlyList<GpuDriverKey> FindNvidia(IRegistryReader registry, SystemInfo system)
    {
        ArgumentNullException.ThrowIfNull(system);
        // Adapters with no key, and keys whose provider is missing or does not contain NVIDIA, are
        // dropped.
        return [.. system.Gpus.Where(g => g.Vendor == GpuVendor.Nvidia && g.IsPhysical).Select(g => Find(registry, g))
            .OfType<GpuDriverKey>().Where(k => k.Provider?.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ?? false)];
    }

    /// <summary>
    /// Identifies the driver install a set of keys belongs to, from each adapter's device ID,
    /// driver version and class instance; null when there are no keys.
    /// </summary>
    public static string? Fingerprint(IReadOnlyList<GpuDriverKey> keys)
        => keys.Count == 0 ? null : string.Join("; ", keys.Select(k => $"{k.Gpu.PnpDeviceId}={k.DriverVersion}@{k.Instance}"));

    private static string? Text(IRegistryReader registry, RegistryPath key, string name)
        => registry.Read(key, name).Value is RegistryValue.Str s ? s.Value : null;
}
