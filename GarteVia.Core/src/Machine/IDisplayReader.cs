namespace GarteVia.Core.Machine;

/// <summary>Reads the connected monitors.</summary>
public interface IDisplayReader
{
    IReadOnlyList<MonitorInfo> Monitors();
}
