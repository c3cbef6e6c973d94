using System.Text.Json;
using System.Text.Json.Serialization;
using GarteVia.Core.Abstractions;

namespace GarteVia.Core.NetworkTests;

/// <summary>
///     Keeps the network tests' history: up to <see cref="Keep" /> rounds, the oldest dropped when one
///     more lands. A flat list rather than a database - it's a few kilobytes at most.
/// </summary>
public sealed class PingHistoryStore
{
    public const int Keep = 50;

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly IAppDataStore store;
    private readonly AppPaths paths;

    public PingHistoryStore(IAppDataStore store, AppPaths paths)
    {
        this.store = store;
        this.paths = paths;
    }

    /// <summary>
    ///     Oldest first, in the order the rounds were added.
    /// </summary>
    public IReadOnlyList<PingResult> Load()
    {
        try
        {
            var bytes = this.store.ReadAllBytes(this.paths.PingHistory);
            // A missing file reads as null and becomes an empty history, not an error.
            return bytes is null ? [] : JsonSerializer.Deserialize<List<PingResult>>(bytes, Options) ?? [];
        }
        catch(JsonException)
        {
            // A corrupt file counts as no history at all.
            return [];
        }
    }

    /// <summary>Appends one result, dropping the oldest rounds past <see cref="Keep" />.</summary>
    public void Add(PingResult result)
    {
        // Read, append, trim and write are not locked, so two concurrent adds could each drop the
        // other's round.
        var rounds = this.Load().Append(result).TakeLast(Keep).ToList();

        // The whole list is written at once so a crash mid-write can't leave a half file behind.
        this.store.WriteAllBytesAtomic(this.paths.PingHistory, JsonSerializer.SerializeToUtf8Bytes(rounds, Options));
    }

    /// <summary>The most recent round tagged "Before" for a host.</summary>
    public PingResult? LatestBefore(string host) => this.Load().LastOrDefault(r => r.Tag == "Before" && string.Equals(r.Host, host, StringComparison.OrdinalIgnoreCase));
}
