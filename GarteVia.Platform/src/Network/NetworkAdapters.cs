/*
 * Reads and changes a network adapter's advanced and power settings by running PowerShell scripts
 * that take JSON arguments keyed by the adapter GUID in braced form. Reads go through Read, which
 * asks the read script for the configured keywords, turns the first JSON object of its output into
 * an AdapterState and stores that per adapter. Writes and the restart go through Run. A failed
 * script run surfaces as an InvalidOperationException carrying the trimmed standard error, while
 * output that is null or not valid JSON parses as a missing adapter.
 */
using System.Text.Json.Nodes;
using GarteVia.Core.Machine;
using GarteVia.Core.Scripting;

namespace GarteVia.Platform.Network;

/// <summary>
/// Talks to the network-adapter PowerShell scripts.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="IsPresent"/>, <see cref="ReadAdvanced"/> and <see cref="ReadPowerFeature"/> call the same underlying script, so the
/// result is cached for a few seconds.
/// </para>
/// <para>
/// Every write drops the cache; the next read picks up the value whatever it actually settled on.
/// </para>
/// </remarks>
public sealed class NetworkAdapters(IPowerShellRunner powerShell, IReadOnlyList<string> keywords, TimeProvider time) :
    INetworkAdapterReader, INetworkAdapterWriter
{
    /// <summary>
    /// An entry stored at time t is served to reads made before t plus five seconds; later reads
    /// run the script again.
    /// </summary>
    static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Keyed by adapter GUID, each entry keeps the TimeProvider time at which its state was stored.
    /// </summary>
    readonly Dictionary<Guid, (DateTimeOffset when, AdapterState state)> _cache = new();
    /// <summary>
    /// Guards only _cache; script runs happen outside it, so two readers that miss at once both run
    /// the script and the later result overwrites the earlier.
    /// </summary>
    readonly Lock _gate = new();

    public bool IsPresent(Guid adapter) => Read(adapter).Present;

    public AdvancedProperty? ReadAdvanced(Guid adapter, string keyword) =>
        Read(adapter).Advanced.GetValueOrDefault(keyword);

    /// <summary>
    /// Any value other than exactly "Enabled" or "Disabled", including a feature the script did not
    /// report, comes back as null.
    /// </summary>
    public string? ReadPowerFeature(Guid adapter, string feature) =>
        Read(adapter).Power.GetValueOrDefault(feature) is var value && value is "Enabled" or "Disabled" ? value : null;

    public void WriteAdvanced(Guid adapter, string keyword, string registryValue) =>
        Run(Scripts.AdapterSetAdvanced, new JsonObject { ["guid"] = adapter.ToString("B"), ["keyword"] = keyword,
            ["value"] = registryValue }, adapter);

    public void WritePowerFeature(Guid adapter, string feature, string value) =>
        Run(Scripts.AdapterSetPower, new JsonObject { ["guid"] = adapter.ToString("B"), ["feature"] = feature, ["value"] = value }, adapter);

    /// <summary>Restarts the adapter and waits, up to 90 seconds, for the card to come back up. The result is whether it did.</summary>
    public bool RestartAndWaitForConnection(Guid adapter) =>
        First(Run(Scripts.AdapterRestart, new JsonObject { ["guid"] = adapter.ToString("B") }, adapter, TimeSpan.FromSeconds(90)))
            ?["connected"]?.GetValue<bool>() ?? false;

    AdapterState Read(Guid adapter)
    {
        using (_gate.EnterScope())
        {
            // A stale entry is not removed here; the fresh read below overwrites it.
            if (_cache.TryGetValue(adapter, out var hit) && time.GetUtcNow() - hit.when < CacheFor)
                return hit.state;
        }
        var request = new JsonObject
        {
            ["guid"] = adapter.ToString("B"),
            ["keywords"] = new JsonArray(keywords.Select(k => (JsonNode?)k).ToArray()),
        };
        // The lock is not held here, so a run of up to 60 seconds does not block other adapters'
        // cache lookups.
        var result = powerShell.Run(Scripts.AdapterRead, request.ToJsonString(), timeout: TimeSpan.FromSeconds(60));
        if (!result.Succeeded)
            throw new InvalidOperationException($"Couldn't read the network adapter: {result.StandardError.Trim()}");
        var state = Parse(result.Json);
        // Timestamped after the run returns, so the cache window counts from when the result
        // arrived.
        using (_gate.EnterScope()) _cache[adapter] = (time.GetUtcNow(), state);
        return state;
    }

    internal static AdapterState Parse(string? json)
    {
        var node = First(json);
        // Anything but "present": true gives the shared Missing state, whatever else the output
        // holds.
        if (node?["present"]?.GetValue<bool>() != true)
            return AdapterState.Missing;

        var advanced = new Dictionary<string, AdvancedProperty>(StringComparer.Ordinal);
        // Ordinal keys keep keywords that differ only in case apart, and a repeated keyword
        // replaces the earlier row.
        foreach (var raw in node["advanced"]?.AsArray() ?? [])
        {
            var keyword = raw!["keyword"]!.GetValue<string>();
            advanced[keyword] = new AdvancedProperty(
                keyword,
                raw["value"]?.GetValue<string>(),
                raw["display"]?.GetValue<string>(),
                raw["default"]?.GetValue<string>(),
                (raw["valid"]?.AsArray() ?? []).Select(v => v!.GetValue<string>()).ToArray())
            {
                ValidDisplayValues = (raw["names"]?.AsArray() ?? []).Select(v => v!.GetValue<string>()).ToArray(),
            };
        }

        var power = new Dictionary<string, string?>(StringComparer.Ordinal);
        // Only the listed features are kept; a listed feature absent from the output is stored as
        // null.
        foreach (var feature in AdapterPowerFeatures.All)
            power[feature] = node["power"]?[feature]?.GetValue<string>();

        return new AdapterState(true, advanced, power);
    }

    internal sealed record AdapterState(bool Present,
        IReadOnlyDictionary<string, AdvancedProperty> Advanced,
        IReadOnlyDictionary<string, string?> Power)
    {
        /// <summary>
        /// Shared for every absent adapter; its empty dictionaries make ReadAdvanced and
        /// ReadPowerFeature return null.
        /// </summary>
        public static AdapterState Missing { get; } = new(false,
            new Dictionary<string, AdvancedProperty>(), new Dictionary<string, string?>());
    }

    // Clears the cached state first: the next read should see what the write actually did.
    string Run(PowerShellScript script, JsonObject args, Guid adapter, TimeSpan? timeout = null)
    {
        // Evicted even when the script then fails, so a failed write also forces a fresh read.
        using (_gate.EnterScope()) _cache.Remove(adapter);
        var result = powerShell.Run(script, args.ToJsonString(), timeout ?? TimeSpan.FromSeconds(60));
        if (!result.Succeeded)
            throw new InvalidOperationException($"{script.Name} failed: {result.StandardError.Trim()}");
        // Only the restart uses this text, through First; the two writes discard it.
        return result.Json;
    }

    static JsonNode? First(string? json)
    {
        if (json is null) return null;
        try
        {
            var node = JsonNode.Parse(json);
            // An array of objects is reduced to its first element, and an empty array gives null.
            return node is JsonArray array ? array.FirstOrDefault() : node;
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed output counts as no output, which Parse turns into Missing and the restart
            // into false.
            return null;
        }
    }
}
