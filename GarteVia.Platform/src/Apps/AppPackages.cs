using System.Text.Json.Nodes;
using GarteVia.Core.Debloat;
using GarteVia.Core.Scripting;

namespace GarteVia.Platform.Apps;

/// <summary>The Store packages of this account, through Get-AppxPackage and Remove-AppxPackage.</summary>
public sealed class AppPackages(IPowerShellRunner powerShell) : IAppPackages
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    public IReadOnlyList<InstalledPackage> ListForCurrentUser()
    {
        var result = powerShell.Run(Scripts.AppxList, timeout: Timeout);
        if (!result.Succeeded) throw new InvalidOperationException($"The app list couldn't be read ({result.StandardError.Trim()}).");
        return [.. Rows(result.Json).Select(p => new InstalledPackage(
            Text(p, "name"), Text(p, "fullName"), Text(p, "familyName"),
            p?["nonRemovable"]?.GetValue<bool>() ?? true, p?["isFramework"]?.GetValue<bool>() ?? false,
            p?["isSystem"]?.GetValue<bool>() ?? false, Text(p, "installLocation") is { Length: > 0 } at ? at : null))];
    }

    public bool RemoveForCurrentUser(string packageFullName)
    {
        var result = powerShell.Run(Scripts.AppxRemove, new JsonObject { ["fullName"] = packageFullName }.ToJsonString(), Timeout);
        // The script throws for a package it may not remove, so a failed run is Windows refusing.
        return result.Succeeded && Rows(result.Json).FirstOrDefault()?["removed"]?.GetValue<bool>() == true;
    }

    /// <summary>One object or an array of them, as ConvertTo-Json gives either.</summary>
    internal static IEnumerable<JsonNode?> Rows(string? json) =>
        string.IsNullOrWhiteSpace(json) ? [] : JsonNode.Parse(json) switch { JsonArray rows => rows, { } row => [row], null => [] };

    internal static string Text(JsonNode? row, string name) => row?[name]?.GetValue<string>() ?? string.Empty;
}
