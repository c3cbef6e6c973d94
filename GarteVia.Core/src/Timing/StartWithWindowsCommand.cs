namespace GarteVia.Core.Timing;

/// <summary>
/// Start with Windows: the pure command line for the per‑user <c>Run</c> key (<c>HKCU</c>) — no registry access here.
/// </summary>
public static class StartWithWindowsCommand
{
    /// <summary>The name of the <c>HKCU</c> <c>Run</c> value for the hidden mode — separate from the timer hold value.</summary>
    public const string RunValueName = "GarteVia";

    /// <summary>The hidden‑mode command line without a hold value: “"&lt;exe&gt;" --tray”.</summary>
    public static string Build(string exePath) => $"\"{exePath}\" {TrayHoldCommand.TrayFlag}";

    /// <summary>
    /// The stored option if it is our own executable path (<c>IsOwnExe</c>), otherwise null.
    /// </summary>
    public static string? ParseOption(string? option) =>
        TrayHoldCommand.IsOwnExe(option) ? option : null;
}
