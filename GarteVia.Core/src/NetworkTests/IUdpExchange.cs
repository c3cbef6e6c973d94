using System.Net;

namespace GarteVia.Core.NetworkTests;

/// <summary>One request, one reply, one packet each way.</summary>
public interface IUdpExchange
{
    /// <returns>Null when nothing came back in time.</returns>
    Task<byte[]?> ExchangeAsync(IPAddress server, byte[] request, TimeSpan timeout, CancellationToken cancellationToken);
}
