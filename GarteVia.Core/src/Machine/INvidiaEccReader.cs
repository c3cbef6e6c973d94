namespace GarteVia.Core.Machine;

/// <summary>Reads every memory chip nvidia-smi can see.</summary>
public interface INvidiaEccReader
{
    /// <summary>Empty when the driver or nvidia-smi is not there.</summary>
    IReadOnlyList<NvidiaEccState> List();
}
