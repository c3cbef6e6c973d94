using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Machine;

/// <summary>Reads the registry. Never writes.</summary>
public interface IRegistryReader
{
    /// <summary>
    /// The reading shows whether the value was missing, so a missing value is never mistaken for a
    /// zero.
    /// </summary>
    RegistryReading Read(RegistryPath key, string valueName);
    /// <summary>
    /// Lets a caller tell a missing key apart from a key that has no values.
    /// </summary>
    bool KeyExists(RegistryPath key);
    /// <summary>Empty when the key is missing, so callers can count subkeys without a null check.</summary>
    IReadOnlyList<string> GetSubKeyNames(RegistryPath key);
    /// <summary>Empty when the key is missing.</summary>
    IReadOnlyList<string> GetValueNames(RegistryPath key);
}
