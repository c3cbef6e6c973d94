namespace GarteVia.Core.Hardware;

/// <summary>Which driver branch a graphics card gets from its maker.</summary>
public enum GpuDriverLine
{
    Unknown,
    NvidiaGameReady,
    NvidiaWorkstation,
    NvidiaSecurity580,
    NvidiaKepler,
    AmdCurrent,
    AmdMaintenance,
    AmdIntegrated,
    AmdLegacy,
    AmdEnded,
    IntelArc,
    IntelCurrent,
    IntelLegacy,
}
