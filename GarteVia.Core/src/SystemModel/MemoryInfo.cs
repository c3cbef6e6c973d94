using System;

namespace GarteVia.Core.SystemModel
{
    /// <summary>
    /// Installed RAM in bytes (-> GiB for display) and memory speed in MT/s.
    /// </summary>
    public sealed record MemoryInfo(
        ulong TotalBytes,
        int? SpeedMts)
    {
        /// <summary>
        /// Bytes to GiB, rounded to one decimal: 17179869184 bytes gives 16.0.
        /// </summary>
        public double TotalGb =>
            Math.Round(TotalBytes / (1024.0 * 1024 * 1024), 1);
    }
}
