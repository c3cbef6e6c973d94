using System.Net;

namespace GarteVia.Core.NetworkTests;

/// <summary>Name to IP, off the UI thread.</summary>
public interface IHostResolver
{
    /// <summary>
    /// An empty list means the name has no address.
    /// </summary>
    Task<IReadOnlyList<IPAddress>> ResolveAsync(string host, CancellationToken cancellationToken);
}
