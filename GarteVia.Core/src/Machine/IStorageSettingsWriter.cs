namespace GarteVia.Core.Machine;

/// <summary>Writes Windows storage settings.</summary>
public interface IStorageSettingsWriter
{
    /// <summary>Off gives back the disk space Windows holds for updates.</summary>
    void SetReservedStorage(bool enabled);
}
