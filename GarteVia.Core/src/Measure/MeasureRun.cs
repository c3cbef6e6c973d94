using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Measure;

public sealed record MeasureRun(
    string Game,
    DateTimeOffset When,
    MeasureLabel Label,
    int Seconds,
    FrameStats Stats,
    ThermalSummary? Thermals = null,
    IReadOnlyList<StutterSuspect>? StutterSuspects = null);

/// <summary>Every measurement taken, keeping only the last <see cref="Kept"/>.</summary>
public sealed class MeasureStore
{
    static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>
    /// When the history is full the oldest runs are dropped first, leaving the last 300.
    /// </summary>
    public const int Kept = 300;

    readonly IAppDataStore store;
    readonly AppPaths paths;

    public MeasureStore(IAppDataStore store, AppPaths paths)
    {
        this.store = store;
        this.paths = paths;
    }

    /// <summary>Any broken state reads as "nothing recorded" rather than stopping the tool.</summary>
    public IReadOnlyList<MeasureRun> Load()
    {
        try
        {
            return Read();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    public void Add(MeasureRun run)
    {
        // A history that will not parse loads as empty, so the next Add writes over it with this
        // single run. A history that cannot be read right now is left as it is and this run is not kept.
        List<MeasureRun> existing;
        try
        {
            existing = Read();
        }
        catch (JsonException)
        {
            existing = [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return;
        }
        var all = existing.Append(run).TakeLast(Kept).ToList();
        store.WriteAllBytesAtomic(paths.Measurements, JsonSerializer.SerializeToUtf8Bytes(all, Options));
    }

    /// <summary>The stored history; read and parse errors are left to the caller.</summary>
    List<MeasureRun> Read()
    {
        // A null result means nothing has been recorded yet and reads as an empty history.
        var bytes = store.ReadAllBytes(paths.Measurements);
        return bytes is null
            ? new List<MeasureRun>()
            : JsonSerializer.Deserialize<List<MeasureRun>>(bytes, Options) ?? [];
    }
}
