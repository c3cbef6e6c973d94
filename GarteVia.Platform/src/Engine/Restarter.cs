using GarteVia.Core.Engine;

namespace GarteVia.Platform.Engine;

/// <summary>Restarts Windows now, the way the Start menu does.</summary>
public sealed class Restarter : IRestarter
{
    public string? Restart()
    {
        var result = SystemCommand.Run("shutdown.exe", ["/r", "/t", "0"], TimeSpan.FromSeconds(30));
        return result.Succeeded ? null : result.Output.Length > 0 ? result.Output : $"shutdown.exe ended with code {result.ExitCode}";
    }
}
