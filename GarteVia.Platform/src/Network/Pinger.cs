using System.Net;
using System.Net.NetworkInformation;
using GarteVia.Core.NetworkTests;

namespace GarteVia.Platform.Network;

/// <summary>
/// A single ICMP echo with 32 bytes of data; the result is the round trip in milliseconds, or null when no reply arrived.
/// </summary>
public sealed class Pinger : IPinger
{
    /// <summary>
    /// The same zeroed buffer is shared by every call and is never written to.
    /// </summary>
    static readonly byte[] Payload = new byte[32];   // zeroed

    public async Task<double?> PingAsync(IPAddress address, TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var ping = new System.Net.NetworkInformation.Ping();
        try
        {
            var reply = await ping.SendPingAsync(address, timeout, Payload, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            // Any status other than Success, a timeout included, counts as no reply.
            return reply.Status == IPStatus.Success ? reply.RoundtripTime : null;
        }
        catch (PingException)
        {
            return null;
        }
    }
}
