namespace GarteVia.Core.Hardware;

/// <summary>How a Windows command ended: its exit code and what it printed.</summary>
public sealed record CommandResult(int ExitCode, string Output)
{
    public bool Succeeded => ExitCode == 0;
}
