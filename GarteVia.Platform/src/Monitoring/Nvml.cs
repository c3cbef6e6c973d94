/*
 * Holds the state for an NVIDIA Management Library loaded at runtime: a library handle, per-device
 * handles and a disposed flag. It also holds nvml.h constants, among them four slowdown-reason bit
 * flags, and a two-field rates struct.
 */
namespace GarteVia.Platform.Monitoring;

/// <summary>
/// NVIDIA Management Library, loaded at runtime.
/// </summary>
internal sealed partial class Nvml : IDisposable
{
    private const int Success = 0;

    private readonly nint _library;
    private readonly nint[] _devices;
    private bool _disposed;

    // Values from nvml.h.
    private const int TemperatureGpu = 0;
    private const int ClockGraphics = 0;
    private const ulong SwPowerCap = 0x4;
    private const ulong SwThermalSlowdown = 0x20;
    private const ulong HwThermalSlowdown = 0x40;
    private const ulong HwPowerBrakeSlowdown = 0x80;

    private struct Rates
    {
        public uint Gpu;
        public uint Memory;
    }
}
