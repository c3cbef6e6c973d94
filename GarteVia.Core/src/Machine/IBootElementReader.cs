namespace GarteVia.Core.Machine;

/// <summary>Reads elements of the boot configuration (BCD).</summary>
public interface IBootElementReader
{
    /// <summary>The element on the running loader entry, {current}; null when it can't be read.</summary>
    BcdElementReading? ReadCurrent(uint element, BcdValueType type);

    /// <summary>The element on the entry <paramref name="objectId"/>; null when that entry can't be read.</summary>
    BcdElementReading? Read(Guid objectId, uint element, BcdValueType type);
}
