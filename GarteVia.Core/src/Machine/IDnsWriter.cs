namespace GarteVia.Core.Machine;

/// <summary>Changes an adapter's DNS servers.</summary>
public interface IDnsWriter
{
    void SetStatic(Guid adapter, DnsFamily family, IReadOnlyList<string> servers);
    void ResetToAutomatic(Guid adapter, DnsFamily family);
    void FlushCache();
}
