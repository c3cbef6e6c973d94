/*
 * Processor maker; Unknown is zero, so default(CpuVendor) is Unknown.
 */
namespace GarteVia.Core.SystemModel;

public enum CpuVendor
{
    Unknown,
    Intel,
    Amd,
    Qualcomm,
}
