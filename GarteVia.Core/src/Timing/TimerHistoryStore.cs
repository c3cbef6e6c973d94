using System.Text.Json;
using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Timing;

/// <summary>
/// Keeps the Sleep(1) tests' history: up to <see cref="Keep"/> runs, the oldest dropped when one more lands.
/// </summary>
public sealed class TimerHistoryStore(IAppDataStore store, AppPaths paths)
{
    public const int Keep = 20;

    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>Oldest first; a missing or damaged file reads as no history.</summary>
    public IReadOnlyList<TimerTestResult> Load()
    {
        try
        {
            var bytes = store.ReadAllBytes(paths.TimerHistory);
            return bytes is null ? [] : JsonSerializer.Deserialize<List<TimerTestResult>>(bytes, Options) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>Appends one run, dropping the oldest past <see cref="Keep"/>.</summary>
    public void Add(TimerTestResult result)
        => store.WriteAllBytesAtomic(paths.TimerHistory, JsonSerializer.SerializeToUtf8Bytes(Load().Append(result).TakeLast(Keep).ToList(), Options));

    /// <summary>The most recent run tagged "Before".</summary>
    public TimerTestResult? LatestBefore() => Load().LastOrDefault(r => r.Tag == "Before");
}
