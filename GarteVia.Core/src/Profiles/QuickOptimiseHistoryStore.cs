using System.Text;
using System.Text.Json;
using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Profiles;

/// <summary>The quick optimise history file, written through <see cref="IAppDataStore.WriteAllBytesAtomic"/>.</summary>
public sealed class QuickOptimiseHistoryStore(IAppDataStore store, AppPaths paths)
{
    /// <summary>
    /// Property names are camelCase in the file, so reading and writing must share these options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>Query: whether the file stands.</summary>
    public bool Exists => store.Exists(paths.QuickOptimise);

    /// <summary>Read: the history, or <c>null</c> when there is none; a file that is not valid JSON is set aside and reads as none.</summary>
    /// <returns>The stored history, or <c>null</c>.</returns>
    public QuickOptimiseHistory? Load()
    {
        var bytes = store.ReadAllBytes(paths.QuickOptimise);
        // A missing file reads as no history, the same as a damaged one.
        if (bytes is null) return null;
        try
        {
            // A file holding the JSON literal null also deserialises to null here.
            return JsonSerializer.Deserialize<QuickOptimiseHistory>(bytes, Json);
        }
        catch (JsonException)
        {
            // Only JSON errors set the file aside; other read failures propagate to the caller.
            store.SetAside(paths.QuickOptimise);
            return null;
        }
    }

    /// <summary>Write: the history, atomically.</summary>
    public void Save(QuickOptimiseHistory history)
    {
        ArgumentNullException.ThrowIfNull(history);
        store.WriteAllBytesAtomic(paths.QuickOptimise, JsonSerializer.SerializeToUtf8Bytes(history, Json));
    }

    /// <summary>Every line of the stored <c>.log</c> files, files ordered by name.</summary>
    public IEnumerable<string> LogLines()
    {
        // Files are read in case-insensitive name order, which is the session order only while log
        // names sort that way.
        foreach (var file in store.ListFiles(paths.Logs, ".log").OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
        {
            var bytes = store.ReadAllBytes(file);
            // A file that cannot be read is skipped and the rest still yield.
            if (bytes is null) continue;
            // Splitting on \n and trimming \r handles both LF and CRLF; a trailing newline yields
            // a final empty line.
            foreach (var line in Encoding.UTF8.GetString(bytes).Split('\n'))
                yield return line.TrimEnd('\r');
        }
    }
}
