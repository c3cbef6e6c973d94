using System;
using System.Collections.Generic;

namespace GarteVia.Core.NetworkTests;

/// <summary>
/// One latency test run, kept so two runs can be compared. Samples are null where the packet was lost.
/// </summary>
public sealed record PingResult(
    DateTimeOffset WhenUtc,
    string TargetName,
    string Host,
    string? Address,
    string AdapterMedium,
    string? Tag,
    IReadOnlyList<double?> Samples)
{
    /// <summary>
    /// Recomputed from Samples on every access; callers reading it repeatedly should keep the
    /// result.
    /// </summary>
    public PingStatistics Statistics => PingStatistics.From(Samples);
}
