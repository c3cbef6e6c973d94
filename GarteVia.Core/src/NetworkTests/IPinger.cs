using System.Net;

namespace GarteVia.Core.NetworkTests;

/// <summary>One ping. Null means no answer within the timeout.</summary>
public interface IPinger
{
    /// <summary>
    /// Null is not an error, so losses should be counted rather than thrown.
    /// </summary>
    Task<double?> PingAsync(IPAddress address, TimeSpan timeout, CancellationToken cancellationToken);
}
