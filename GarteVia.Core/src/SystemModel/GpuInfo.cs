using System;

namespace GarteVia.Core.SystemModel
{
    /// <summary>
    /// Graphics adapter identity and driver details.
    /// </summary>
    public sealed record GpuInfo(
        string Name,
        GpuVendor Vendor,
        bool IsPhysical,
        bool IsDiscrete,
        string PnpDeviceId,
        string? DriverVersion,
        DateOnly? DriverDate = null);
}
