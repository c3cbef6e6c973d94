namespace GarteVia.Core.Scripting;

/// <summary>How a script run ended: its exit code, its JSON output and error text, and what it cost.</summary>
public sealed record PowerShellResult(int ExitCode, string? Json, string StandardError, TimeSpan Elapsed, TimeSpan ProcessorTime, bool TimedOut)
{
    /// <summary>Exited with 0 within its time.</summary>
    public bool Succeeded => ExitCode == 0 && !TimedOut;
}
