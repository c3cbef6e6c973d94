/*
 * Resolves a host name to its IP addresses through the system DNS lookup, passing cancellation
 * through to the call.
 */
using System.Net;
using GarteVia.Core.NetworkTests;

namespace GarteVia.Platform.Network;

public sealed class HostResolver : IHostResolver
{
    public async Task<IReadOnlyList<IPAddress>> ResolveAsync(string host, CancellationToken cancellationToken) =>
        await Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false);
}
