namespace GarteVia.Core.SystemModel;

/// <summary>
/// Unknown comes first, so a default value never means a real vendor.
/// </summary>
public enum GpuVendor
{
    Unknown,
    Nvidia,
    Amd,
    Intel,
    Qualcomm,
    /// <summary>A software render path, not real hardware.</summary>
    Virtual,
}
