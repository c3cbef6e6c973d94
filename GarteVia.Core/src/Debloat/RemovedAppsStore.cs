/*
 * Keeps removed apps as a JSON array in the app data store, keyed by package family name ignoring
 * case; Add and Forget reload the file and rewrite it atomically.
 */
using System.Text.Json;
using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Debloat;

public sealed class RemovedAppsStore(IAppDataStore store, AppPaths paths)
{
    public IReadOnlyList<RemovedApp> Load()
    {
        try
        {
            var bytes = store.ReadAllBytes(paths.RemovedApps);
            // A missing file (null bytes), a JSON null or malformed JSON all load as an empty
            // list.
            return bytes is null ? [] : JsonSerializer.Deserialize<List<RemovedApp>>(bytes) ?? [];
        }
        catch (JsonException) { return []; }
    }

    public void Add(IEnumerable<RemovedApp> apps)
    {
        // Re-adding a family name replaces its old record.
        var kept = Load().Where(a => !apps.Any(n =>
            string.Equals(n.PackageFamilyName, a.PackageFamilyName, StringComparison.OrdinalIgnoreCase)));
        var all = kept.Concat(apps).ToList();
        store.WriteAllBytesAtomic(paths.RemovedApps, JsonSerializer.SerializeToUtf8Bytes(all));
    }

    public void Forget(IEnumerable<string> packageFamilyNames)
    {
        var drop = packageFamilyNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var before = Load();
        // Skips the write when no stored entry matches.
        if (before.Any(a => drop.Contains(a.PackageFamilyName)))
            store.WriteAllBytesAtomic(paths.RemovedApps,
                JsonSerializer.SerializeToUtf8Bytes(before.Where(a => !drop.Contains(a.PackageFamilyName)).ToList()));
    }
}
