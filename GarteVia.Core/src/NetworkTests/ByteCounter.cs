namespace GarteVia.Core.NetworkTests;

/// <summary>Counts bytes across the test's parallel transfer streams.</summary>
/// <remarks>
/// The load streams from several workers at once, and the count is what the
/// throughput is worked out from. Interlocked, because the workers are threads
/// and a plain += can lose a whole chunk to a race, which reads as a connection
/// mysteriously slowing down.
/// </remarks>
public sealed class ByteCounter
{
    private long _total;

    /// <summary>
    /// Interlocked.Read so a reader never sees a torn 64-bit value while a worker is adding.
    /// </summary>
    public long Total => Interlocked.Read(ref _total);

    public void Add(long bytes)
    {
        // Zero and negative chunk sizes are ignored, so the total never goes down.
        if (bytes > 0)
        {
            Interlocked.Add(ref _total, bytes);
        }
    }
}
