namespace GarteVia.Core.Monitoring;

/// <summary>Reads whole-machine CPU/GPU/RAM load on demand.</summary>
public interface ISystemUsage
{
    /// <summary>One reading, taken now.</summary>
    UsageSample Sample();

    /// <summary>Caption under the figures: what backs them.</summary>
    string Source => "CPU, GPU and memory from Windows";
}
