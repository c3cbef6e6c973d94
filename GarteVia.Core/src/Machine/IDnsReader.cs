namespace GarteVia.Core.Machine;

/// <summary>Reads an adapter's DNS servers.</summary>
public interface IDnsReader
{
    /// <summary>The adapter's DNS setting for one IP version; null when the adapter is not found.</summary>
    DnsState? Read(Guid adapter, DnsFamily family);
}
