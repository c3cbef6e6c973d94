namespace GarteVia.Core.Machine;

/// <summary>Changes elements of the boot configuration (BCD).</summary>
public interface IBootElementWriter
{
    void SetBoolean(Guid objectId, uint element, bool value);
    void SetInteger(Guid objectId, uint element, ulong value);
    void Delete(Guid objectId, uint element);

    /// <summary>Saves a copy of the whole store to a file (bcdedit /export).</summary>
    void ExportStore(string file);
}
