using System.Net;
using GarteVia.Core.Localization;

namespace GarteVia.Core.NetworkTests;

/// <summary>
///     Pings a host <see cref="Probes"/> times with a pause between samples and reports each result
///     as it lands.
///
///     The pause is the point: spikes come and go over seconds, so pinging flat-out would miss them.
///     The time a probe took counts against the pause, so samples keep a steady cadence.
///
///     A name gets resolved once at the start, and every sample goes to the address that came back,
///     so all samples measure the same link.
/// </summary>
public sealed class PingRunner
{
    /// <summary>The pause between the start of one probe and the start of the next.</summary>
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromMilliseconds(200);

    /// <summary>A probe waits this long for its echo before calling itself lost.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(1);

    public const int Probes = 50;

    private readonly TimeProvider time;
    private readonly IHostResolver resolver;
    private readonly IPinger pinger;

    public PingRunner(IPinger pinger, IHostResolver resolver, TimeProvider time, TimeSpan? interval = null)
    {
        this.pinger = pinger;
        this.resolver = resolver;
        this.time = time;
        Interval = interval ?? DefaultInterval;
    }

    public TimeSpan Interval { get; }

    /// <summary>Pings <paramref name="target"/> <see cref="Probes"/> times.</summary>
    /// <param name="progress">
    ///     One result the moment each probe finishes, with how many probes are done so far.
    ///     <c>null</c> from one probe is a lost one.
    /// </param>
    /// <returns>
    ///     The address the samples all went to, and every one of them. The address is null when the
    ///     round couldn't start at all - the name didn't resolve - and then the error says why.
    /// </returns>
    public async Task<(IPAddress? Address, IReadOnlyList<double?> Samples, string? Error)> RunAsync(PingTarget target, IProgress<(int Completed, double? Ms)>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);

        // A literal address skips the lookup, so no resolver is needed and the samples go straight
        // to it.
        if (!IPAddress.TryParse(target.Host, out var address))
        {
            IReadOnlyList<IPAddress> resolved;
            try
            {
                resolved = await this.resolver.ResolveAsync(target.Host, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return (null, Array.Empty<double?>(), Loc.T($"Couldn't look up {target.Host}. Check the name, or your internet connection."));
            }

            // An IPv4 address (four bytes) is preferred when the name has both kinds; otherwise
            // the first one returned is used.
            address = resolved.FirstOrDefault(a => a.GetAddressBytes().Length == 4) ?? resolved.FirstOrDefault();

            // An empty result means the name resolved to nothing, which gets the shorter message
            // with no hint about the connection.
            if (address == null)
            {
                return (null, Array.Empty<double?>(), Loc.T($"Couldn't look up {target.Host}."));
            }
        }

        var samples = new List<double?>(Probes);

        for (var i = 0; i < Probes; i++)
        {
            // Checked before each probe, so a cancel stops the round between samples as well as
            // during one.
            cancellationToken.ThrowIfCancellationRequested();

            var started = this.time.GetTimestamp();

            var sample = await this.pinger.PingAsync(address, Timeout, cancellationToken).ConfigureAwait(false);
            samples.Add(sample);
            progress?.Report((i + 1, sample));

            // The probe's own time counts against the pause: with a 200 ms interval, a probe that
            // took 150 ms leaves a 50 ms wait, and one that took 1 s leaves none.
            var wait = this.Interval - this.time.GetElapsedTime(started);

            // There is no pause after the last probe, and none when the probe already used up the
            // interval.
            if (i < Probes - 1 && wait > TimeSpan.Zero)
                await Task.Delay(wait, this.time, cancellationToken).ConfigureAwait(false);
        }

        return (address, samples, null);
    }
}
