namespace GarteVia.Core.Scripting;

/// <summary>Runs PowerShell and returns its output.</summary>
public interface IPowerShellRunner
{
    /// <summary>
    /// The optional JSON is passed to the script as its arguments. The timeout is also optional.
    /// </summary>
    PowerShellResult Run(PowerShellScript script, string? argumentsJson = null, TimeSpan? timeout = null);
}
