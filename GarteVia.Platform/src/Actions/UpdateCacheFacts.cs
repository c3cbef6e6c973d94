/*
 * Reports Windows Update facts. A feature update counts as staged when a $WINDOWS.~BT folder
 * exists on the system drive's root. A metered connection is read from a PowerShell script's JSON.
 * The class also builds the path of the update download folder.
 */
using System.Text.Json.Nodes;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Actions;
using GarteVia.Core.Scripting;

namespace GarteVia.Platform.Actions;

public sealed class UpdateCacheFacts : IUpdateCacheFacts
{
    private readonly IPowerShellRunner _powerShell;

    public UpdateCacheFacts(IPowerShellRunner powerShell) => _powerShell = powerShell;

    public bool FeatureUpdateStaged => Directory.Exists(Path.Combine(Path.GetPathRoot(Environment.SystemDirectory)!, "$WINDOWS.~BT"));

    public bool OnMeteredConnection
    {
        get
        {
            var result = _powerShell.Run(Scripts.ConnectionCost, timeout: TimeSpan.FromSeconds(30));
            if (!result.Succeeded || result.Json is null) return false;
            // Fixed and Variable cost connections count as metered.
            var node = JsonNode.Parse(result.Json);
            // The script may return one object or an array, of which only the first element is
            // read. A missing cost gives null, so the connection counts as not metered.
            var cost = (node is JsonArray arr ? arr.FirstOrDefault() : node)?["cost"]?.GetValue<string>();
            return cost is "Fixed" or "Variable";
        }
    }

    /// <summary>
    /// Where Windows puts the downloaded update files.
    /// </summary>
    public static WinPath DownloadFolder() => WinPath.Parse(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "SoftwareDistribution", "Download"));
}
