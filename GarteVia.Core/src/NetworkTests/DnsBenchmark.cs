using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using static GarteVia.Core.Localization.Loc;

namespace GarteVia.Core.NetworkTests;

/// <summary>Your ISP's DNS against public ones, on the same domains, ranked by median reply time.</summary>
public sealed class DnsBenchmark(IUdpExchange udp, TimeProvider time)
{
    /// <summary>The three one gets asked by default; the ISP's follows from whatever the adapters hold.</summary>
    public static IReadOnlyList<DnsCandidate> PublicResolvers { get; } =
    [
        new("Cloudflare", IPAddress.Parse("1.1.1.1"), IsCurrent: false),
        new("Google", IPAddress.Parse("8.8.8.8"), IsCurrent: false),
        new("Quad9", IPAddress.Parse("9.9.9.9"), IsCurrent: false),
    ];

    /// <summary>Common sites, looked up against every resolver.</summary>
    public static readonly IReadOnlyList<string> Domains =
    [
        "www.google.com",
        "www.youtube.com",
        "www.microsoft.com",
        "www.wikipedia.org",
        "www.amazon.com",
        "www.reddit.com",
        "www.epicgames.com",
        "store.steampowered.com",
        "discord.com",
        "www.twitch.tv",
    ];

    /// <summary>Per query; a resolver past this counts as timed out.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);

    /// <summary>Passes over <see cref="Domains"/> each; a single round says little on a network with a busy moment in it.</summary>
    public const int Rounds = 3;

    public static string Copy =>
        T("A few ms difference is rarely noticeable: Windows and browsers remember names they've looked up.");

    /// <summary>Yours first whenever it's an adapter setting, then the public ones not already counted.</summary>
    public static IReadOnlyList<DnsCandidate> Candidates(IEnumerable<string> currentServers)
    {
        var list = new List<DnsCandidate>();

        foreach (var server in currentServers)
        {
            // Only IPv4 adapter servers are kept, and a server listed twice on the adapters is
            // added once.
            if (!IPAddress.TryParse(server, out var ip)
                || ip.GetAddressBytes().Length != 4
                || !list.All(c => !c.Address.Equals(ip)))
                continue;

            // The current server is often one of the public ones set by hand; then it is named as such.
            var publicName = PublicResolvers.FirstOrDefault(p => p.Address.Equals(ip));
            // The entry keeps IsCurrent true even when it matches a public resolver, so the
            // user's own server stays marked as theirs.
            list.Add(new DnsCandidate(
                publicName is null ? T($"Your current DNS ({ip})") : T($"{publicName.Name} (your current DNS)"),
                ip,
                IsCurrent: true));
        }

        // Public resolvers already added as the current server are left out, so no address is
        // measured twice.
        list.AddRange(PublicResolvers.Where(p => list.All(c => !c.Address.Equals(p.Address))));
        return list;
    }

    /// <summary><see cref="Rounds"/> passes over the domains against every candidate, best median first.</summary>
    public async Task<IReadOnlyList<DnsScore>> RunAsync(
        IReadOnlyList<DnsCandidate> candidates,
        IProgress<(int Done, int Total)>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(candidates);

        // The candidates are the dictionary keys, so two equal candidates in the list would make
        // ToDictionary throw.
        var times = candidates.ToDictionary(c => c, _ => new List<double>());
        var timeouts = candidates.ToDictionary(c => c, _ => 0);
        var failures = candidates.ToDictionary(c => c, _ => 0);
        // With the defaults, 3 rounds × 10 domains × 4 candidates gives 120 queries for progress
        // to count up to.
        var total = Rounds * Domains.Count * candidates.Count;
        var done = 0;

        for (var round = 0; round < Rounds; round++)
        {
            foreach (var domain in Domains)
            {
                // Cancellation is checked once per domain, between batches; queries already sent
                // are passed the token themselves.
                cancellationToken.ThrowIfCancellationRequested();

                // All at once for this name: several seconds over the whole pass rather than up to two per resolver.
                var results = await Task.WhenAll(candidates.Select(c => QueryAsync(c, domain, cancellationToken))).ConfigureAwait(false);

                for (var i = 0; i < candidates.Count; i++)
                {
                    // Task.WhenAll keeps input order, so results[i] belongs to candidates[i].
                    var (kind, ms) = results[i];
                    var candidate = candidates[i];

                    // A null kind means no reply arrived within Timeout. A name that doesn't exist
                    // still counts as a timed reply, because the resolver did answer.
                    // ServerFailure and Invalid replies are failures and are left out of the
                    // timings.
                    if (kind is null)
                        timeouts[candidate]++;
                    else if (kind is not (DnsMessage.ReplyKind.Answer or DnsMessage.ReplyKind.NameError))
                        failures[candidate]++;
                    else
                        times[candidate].Add(ms);
                }

                // Progress moves one domain at a time, after every candidate's reply to it has
                // been counted.
                done += candidates.Count;
                progress?.Report((done, total));
            }
        }

        var scores = new List<DnsScore>();
        scores.AddRange(candidates.Select(c =>
        {
            // Only replies that arrived are ranked. A resolver with no answers gets null median
            // and p90 rather than zero.
            var sorted = times[c].Order().ToList();
            // Each score carries the count of answered queries along with its timeouts and
            // failures.
            return new DnsScore(c, sorted.Count == 0 ? null : Percentile(sorted, 50), sorted.Count == 0 ? null : Percentile(sorted, 90), sorted.Count, timeouts[c], failures[c]);
        }).OrderBy(s => s.MedianMs ?? double.MaxValue));
        return scores;
    }

    /// <summary>Whether a resolver answers at all, for the custom ones being typed in rather than measured.</summary>
    public async Task<bool> AnswersAsync(IPAddress server, CancellationToken cancellationToken)
    {
        var candidate = new DnsCandidate(server.ToString(), server, IsCurrent: false);

        // One name isn't enough when a household's resolver merely times out on the first one it is asked.
        for (var i = 0; i < 3; i++)
        {
            // The first three entries of Domains are used, one after another. The loop returns on
            // the first usable reply.
            if ((await QueryAsync(candidate, Domains[i], cancellationToken).ConfigureAwait(false)).Kind is
                DnsMessage.ReplyKind.Answer or DnsMessage.ReplyKind.NameError)
                return true;
        }

        return false;
    }

    private async Task<(DnsMessage.ReplyKind? Kind, double Ms)> QueryAsync(DnsCandidate candidate, string domain, CancellationToken ct)
    {
        // A random ID makes it harder for a stray reply to match; Check compares these two bytes
        // against the reply's.
        var id = BitConverter.ToUInt16(RandomNumberGenerator.GetBytes(2));
        // An IPv6 server is asked for AAAA records and an IPv4 server for A records.
        var type = candidate.Address.GetAddressBytes().Length == 16 ? DnsMessage.TypeAaaa : DnsMessage.TypeA;
        var query = DnsMessage.Query(id, domain, type);
        // The timing covers only the exchange, not the building of the query.
        var started = time.GetTimestamp();
        var reply = await udp.ExchangeAsync(candidate.Address, query, Timeout, ct).ConfigureAwait(false);
        var ms = time.GetElapsedTime(started).TotalMilliseconds;

        // The elapsed time is returned even for a timeout, but RunAsync records time only for
        // Answer or NameError.
        return reply is null ? (null, ms) : (DnsMessage.Check(reply, query), ms);
    }

    /// <summary>The <paramref name="p"/>th percentile of the sorted samples, by nearest rank.</summary>
    private static double Percentile(List<double> sorted, int p) =>
        sorted[Math.Clamp((int)Math.Ceiling(p / 100.0 * sorted.Count) - 1, 0, sorted.Count - 1)];
}

/// <summary>The DNS wire format, both ways: query packet out, yes/no answer in.</summary>
public static class DnsMessage
{
    public const ushort TypeA = 1;
    public const ushort TypeAaaa = 28;

    /// <summary>A recursive question: <c>www.example.com</c> → <c>3www7example3com0</c>, QDCOUNT 1, IN class.</summary>
    public static byte[] Query(ushort id, string name, ushort type = TypeA)
    {
        ArgumentNullException.ThrowIfNull(name);

        var bytes = new List<byte>(32 + name.Length);
        Span<byte> header = stackalloc byte[12];
        BinaryPrimitives.WriteUInt16BigEndian(header, id);
        // Byte 2 holds QR, Opcode, AA, TC and RD; 1 sets only RD.
        header[2] = 1; // RD: ask the server to resolve the name recursively.
        BinaryPrimitives.WriteUInt16BigEndian(header[4..], 1); // QDCOUNT
        bytes.AddRange(header.ToArray());

        // A trailing dot is dropped, so "example.com." and "example.com" give the same packet.
        foreach (var label in name.TrimEnd('.').Split('.'))
        {
            // Non-ASCII characters become '?', so internationalised names must arrive already in
            // punycode.
            var raw = System.Text.Encoding.ASCII.GetBytes(label);

            // RFC 1035 4.1.4; user input, so rejected rather than asserted.
            if (raw.Length is 0 or > 63)
                throw new ArgumentException("Invalid DNS name.", nameof(name));

            bytes.Add((byte)raw.Length);
            bytes.AddRange(raw);
        }

        bytes.Add(0); // the root label ends every QNAME
        bytes.AddRange([(byte)(type >> 8), (byte)type, 0, 1]); // QTYPE, then QCLASS IN
        return [.. bytes];
    }

    /// <summary>
    /// Other replies can belong to a name that was asked before; an answer whose question isn't the one sent is counted as
    /// invalid, so such a reply is not mistaken for a working resolver.
    /// </summary>
    public static ReplyKind Check(ReadOnlySpan<byte> reply, ReadOnlySpan<byte> query)
    {
        if (reply.Length < 12 || query.Length < 12)
            return ReplyKind.Invalid;

        // The ID is compared byte by byte; endianness doesn't matter as long as both sides are
        // read the same way.
        var matches = reply[0] == query[0] && reply[1] == query[1];
        var isResponse = (reply[2] & 0x80) != 0;
        // A truncated reply lacks its full answer and would need TCP, so it isn't counted as an
        // answer.
        var truncated = (reply[2] & 0x02) != 0;
        if (!matches || !isResponse || truncated || BinaryPrimitives.ReadUInt16BigEndian(reply[4..]) != 1)
            return ReplyKind.Invalid;

        var questionEnd = SkipName(query, 12);
        var answerQuestionEnd = SkipName(reply, 12);
        // Each name must leave room for its 4 bytes of QTYPE and QCLASS.
        if (questionEnd < 0 || answerQuestionEnd < 0 || answerQuestionEnd + 4 > reply.Length || questionEnd + 4 > query.Length)
            return ReplyKind.Invalid;

        // Names compare ignoring ASCII case, because servers may echo the question with changed
        // case. Type and class must match exactly.
        if (!System.Text.Ascii.EqualsIgnoreCase(reply[12..answerQuestionEnd], query[12..questionEnd])
            || !reply[answerQuestionEnd..(answerQuestionEnd + 4)].SequenceEqual(query[questionEnd..(questionEnd + 4)]))
            return ReplyKind.Invalid;

        // RCODE sits in the low nibble of byte 3: 0 is NOERROR and 3 is NXDOMAIN.
        return (reply[3] & 0x0F) switch
        {
            0 => ReplyKind.Answer,
            3 => ReplyKind.NameError,
            _ => ReplyKind.ServerFailure,
        };
    }

    /// <summary>The offset just past a name, following compression pointers; -1 for a malformed name.</summary>
    internal static int SkipName(ReadOnlySpan<byte> m, int offset)
    {
        var position = offset;
        var resume = -1;
        var pointers = 0;

        while (position < m.Length)
        {
            var length = m[position];

            if (length == 0)
                return resume < 0 ? position + 1 : resume;

            if ((length & 0xC0) == 0xC0)
            {
                // A loop of pointers would never end; nobody writes more than a few.
                if (position + 1 >= m.Length || ++pointers > 16)
                    return -1;

                // Only the first pointer sets the resume point; later pointers jump within data
                // already being read.
                if (resume < 0)
                    resume = position + 2;
                // A pointer is 14 bits of offset: for example, C0 0C points to offset 12.
                position = (length & 0x3F) << 8 | m[position + 1];
            }
            else if ((length & 0xC0) != 0)
            {
                // 0x40 and 0x80 label types are not supported, so they are treated as malformed.
                return -1;
            }
            else
            {
                position += length + 1;
            }
        }

        // Running off the end without a zero byte means the name was cut short.
        return -1;
    }

    public enum ReplyKind { Answer, NameError, ServerFailure, Invalid }
}
