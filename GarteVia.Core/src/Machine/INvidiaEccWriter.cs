namespace GarteVia.Core.Machine;

/// <summary>Sets ECC on one chip.</summary>
public interface INvidiaEccWriter
{
    /// <summary>
    /// The chip is named by the uuid that List reports for it.
    /// </summary>
    void Set(string uuid, bool enabled);
}
