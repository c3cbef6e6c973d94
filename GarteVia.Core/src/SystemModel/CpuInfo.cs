namespace GarteVia.Core.SystemModel
{
    /// <summary>
    /// CPU identity.
    /// </summary>
    public sealed record CpuInfo(
        CpuVendor Vendor,
        string Name,
        int Cores,
        int Threads,
        bool IsDualCcdX3D);
}
