using System.Net;
using GarteVia.Core.NetworkTests;

namespace GarteVia.Tests.Fakes;

/// <summary>DNS servers that answer every question after the delay the test gives them; a server with no delay never answers.</summary>
public sealed class FakeUdpExchange(FakeClock clock, Dictionary<IPAddress, TimeSpan> delays) : IUdpExchange
{
    public Task<byte[]?> ExchangeAsync(IPAddress server, byte[] request, TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (!delays.TryGetValue(server, out var delay))
        {
            clock.Advance(timeout);
            return Task.FromResult<byte[]?>(null);
        }

        clock.Advance(delay);
        var reply = (byte[])request.Clone();
        reply[2] |= 0x80; // QR: this is a response, RCODE 0 (an answer)
        return Task.FromResult<byte[]?>(reply);
    }
}
