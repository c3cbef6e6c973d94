/*
 * Lists third-party logon tasks and auto-start services by running one PowerShell script per kind
 * and turning each JSON row into an OtherAutorun of that kind. Both share Read, which reuses
 * AppPackages' parsing, so one object or an array reads alike; missing text becomes null and a
 * missing "enabled" counts as true.
 */
using GarteVia.Core.Debloat;
using GarteVia.Core.Scripting;

namespace GarteVia.Platform.Apps;

/// <summary>What else starts with Windows besides the Run keys and startup folders: third-party logon tasks and automatic services.</summary>
public sealed class AutorunSources(IPowerShellRunner powerShell) : IAutorunSources
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    public IReadOnlyList<OtherAutorun> LogonTasks() => Read(Scripts.AutorunTasks, AutorunKind.LogonTask);

    public IReadOnlyList<OtherAutorun> AutoStartServices() => Read(Scripts.AutorunServices, AutorunKind.Service);

    private IReadOnlyList<OtherAutorun> Read(PowerShellScript script, AutorunKind kind)
    {
        var result = powerShell.Run(script, timeout: Timeout);
        // A failed run throws, so a script that didn't answer never looks like an empty list.
        if (!result.Succeeded) throw new InvalidOperationException($"{script.Name} didn't answer ({result.StandardError.Trim()}).");
        return [.. AppPackages.Rows(result.Json).Select(r => new OtherAutorun(
            AppPackages.Text(r, "name"), AppPackages.Text(r, "command"), kind,
            AppPackages.Text(r, "location") is { Length: > 0 } location ? location : null,
            AppPackages.Text(r, "publisher") is { Length: > 0 } publisher ? publisher : null,
            r?["enabled"]?.GetValue<bool>() ?? true))];
    }
}
