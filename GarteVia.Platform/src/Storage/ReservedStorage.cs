using System.Text.Json.Nodes;
using GarteVia.Core.Machine;
using GarteVia.Core.Scripting;

namespace GarteVia.Platform.Storage;

/// <summary>Reserved storage, the disk space Windows holds back for updates, through its DISM cmdlets.</summary>
public sealed class ReservedStorage(IPowerShellRunner powerShell) : IStorageSettingsReader, IStorageSettingsWriter
{
    public bool? ReadReservedStorage()
    {
        var result = powerShell.Run(Scripts.ReservedStorageRead, timeout: TimeSpan.FromSeconds(60));
        return result.Succeeded ? State(result.Json) : null;
    }

    public void SetReservedStorage(bool enabled)
    {
        var result = powerShell.Run(Scripts.ReservedStorageSet, new JsonObject { ["enabled"] = enabled }.ToJsonString(), TimeSpan.FromSeconds(120));
        if (!result.Succeeded) throw new InvalidOperationException($"Couldn't change reserved storage: {result.StandardError.Trim()}");
        // The script reads the state back; Windows refuses while an update is being installed.
        if (State(result.Json) != enabled)
            throw new InvalidOperationException($"Windows didn't turn reserved storage {(enabled ? "on" : "off")}; it can't change while an update is pending.");
    }

    /// <summary>Enabled or Disabled; any other state (an update in progress) can't be told.</summary>
    private static bool? State(string? json) =>
        (json is null ? null : JsonNode.Parse(json)) is JsonArray { Count: > 0 } rows
            ? rows[0]?["state"]?.GetValue<string>() switch { "Enabled" => true, "Disabled" => false, _ => null }
            : null;
}
