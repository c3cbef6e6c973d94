namespace GarteVia.Core.Machine;

/// <summary>Reads one network adapter's driver settings off the machine.</summary>
public interface INetworkAdapterReader
{
    /// <summary>
    /// Checked first, because the other reads and writes name an adapter by id and it may have been
    /// removed.
    /// </summary>
    bool IsPresent(Guid adapter);
    /// <summary>The driver's advertised range for one setting.</summary>
    AdvancedProperty ReadAdvanced(Guid adapter, string keyword);
    /// <summary>Whether one power behaviour is on or off.</summary>
    string ReadPowerFeature(Guid adapter, string feature);
}
