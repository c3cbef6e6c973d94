namespace GarteVia.Core.Machine;

/// <summary>Reads Windows storage settings. Never writes.</summary>
public interface IStorageSettingsReader
{
    /// <summary>True if reserved storage is on, false if off, null when it cannot be read.</summary>
    bool? ReadReservedStorage();
}
