using System.Net;
using GarteVia.Core.NetworkTests;

namespace GarteVia.Core.Engine;

/// <summary>
/// DNS checks: whether one given server answers, and whether the system resolver can resolve a
/// fixed host.
/// </summary>
public sealed class NetworkDnsChecks(IUdpExchange udp, IHostResolver resolver, TimeProvider time) : IDnsChecks
{
    /// <summary>The host the resolver check looks up.</summary>
    public const string ProbeHost = "www.msftconnecttest.com";

    public Task<bool> ServerAnswersAsync(IPAddress server, CancellationToken cancellationToken) =>
        new DnsBenchmark(udp, time).AnswersAsync(server, cancellationToken);

    public async Task<bool> ResolverWorksAsync(CancellationToken cancellationToken)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source ends the lookup after five seconds even if the caller's token never
        // fires; disposing it releases the timer.
        cts.CancelAfter(TimeSpan.FromSeconds(5));
        // An empty result counts as failure, not success.
        try { return (await resolver.ResolveAsync(ProbeHost, cts.Token).ConfigureAwait(false)).Count > 0; }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Timeouts and resolver errors become false; cancellation by the caller's own token is
            // rethrown instead.
            return false;
        }
    }
}
