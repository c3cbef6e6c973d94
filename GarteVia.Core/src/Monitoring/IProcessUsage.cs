namespace GarteVia.Core.Monitoring;

/// <summary>Reads what running programs are using. Reads only.</summary>
public interface IProcessUsage
{
    /// <summary>
    /// A snapshot taken at the moment of the call.
    /// </summary>
    IReadOnlyList<ProcessReading> Read();
}
