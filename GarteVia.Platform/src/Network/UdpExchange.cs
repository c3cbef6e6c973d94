using System.Net;
using System.Net.Sockets;
using GarteVia.Core.NetworkTests;

namespace GarteVia.Platform.Network;

/// <summary>One DNS-sized UDP question to port 53 and the one answer to it, or nothing when none comes in time.</summary>
public sealed class UdpExchange : IUdpExchange
{
    private const int DnsPort = 53;

    public async Task<byte[]?> ExchangeAsync(IPAddress server, byte[] request, TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var udp = new UdpClient(server.AddressFamily);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(timeout);
        try
        {
            // Connected, so only a reply from that server reaches this socket.
            udp.Connect(server, DnsPort);
            await udp.SendAsync(request, limit.Token).ConfigureAwait(false);
            return (await udp.ReceiveAsync(limit.Token).ConfigureAwait(false)).Buffer;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        catch (SocketException)
        {
            // Unreachable, refused or no route: no answer, as far as the test is concerned.
            return null;
        }
    }
}
