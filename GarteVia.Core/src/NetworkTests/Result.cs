/*
 * Records for a DNS server under test and its score, whose display text depends on whether any
 * answer arrived and whether any query timed out.
 */
using System.Net;
using GarteVia.Core.Localization;

namespace GarteVia.Core.NetworkTests;

public sealed record DnsCandidate(string Name, IPAddress Address, bool IsCurrent = false);

/// <summary>
/// A null MedianMs selects the no-answers message even when Timeouts is nonzero; Text never reads
/// Answered or Failures.
/// </summary>
public sealed record DnsScore(
    DnsCandidate Candidate,
    double? MedianMs,
    double? P90Ms,
    int Answered,
    int Timeouts,
    int Failures)
{
    /// <summary>What the results window prints.</summary>
    public string Text => MedianMs is not null
        ? Timeouts > 0
            ? Loc.T($"median {MedianMs:0} ms · slowest 10% {P90Ms:0} ms · {Timeouts} timed out")
            : Loc.T($"median {MedianMs:0} ms · slowest 10% {P90Ms:0} ms")
        : Loc.T("No answers – this server may be blocked on your network.");
}
