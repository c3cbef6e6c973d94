namespace GarteVia.Core.Hardware;

/// <summary>Reads the machine's hardware details.</summary>
public interface IHardwareDetailsReader
{
    HardwareDetails Read();
}
