using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Machine;

/// <summary>Writes the registry.</summary>
public interface IRegistryWriter
{
    /// <summary>
    /// Must come before SetValue when the key may not exist yet.
    /// </summary>
    void CreateKey(RegistryPath key);
    /// <summary>
    /// The value carries its own registry type, so the type is written with it.
    /// </summary>
    void SetValue(RegistryPath key, string valueName, RegistryValue value);
    /// <summary>
    /// Removing the value makes Windows fall back to its default.
    /// </summary>
    void DeleteValue(RegistryPath key, string valueName);
    /// <returns>True if it deleted; false if something still lives there.</returns>
    bool DeleteKeyIfEmpty(RegistryPath key);
}
