namespace GarteVia.Core.Machine;

/// <summary>
/// Hardware-accelerated GPU scheduling capabilities of one display adapter,
/// identified by its LUID.
/// </summary>
public sealed record GpuSchedulingCaps(
    long AdapterLuid,
    bool IsSoftware,
    bool HwSchSupported,
    bool HwSchEnabled,
    bool HwSchEnabledByDefault);
