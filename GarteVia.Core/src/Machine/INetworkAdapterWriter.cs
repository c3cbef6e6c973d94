namespace GarteVia.Core.Machine;

/// <summary>Writes a network adapter's driver settings and restarts it.</summary>
public interface INetworkAdapterWriter
{
    /// <summary>The raw value Windows writes under the class key.</summary>
    void WriteAdvanced(Guid adapter, string keyword, string registryValue);
    /// <summary>
    /// Takes the value as text, in the same form ReadPowerFeature returns.
    /// </summary>
    void WritePowerFeature(Guid adapter, string feature, string value);
    /// <summary>
    /// False means the adapter did not reconnect, so the caller must not assume the network is
    /// back.
    /// </summary>
    bool RestartAndWaitForConnection(Guid adapter);
}
