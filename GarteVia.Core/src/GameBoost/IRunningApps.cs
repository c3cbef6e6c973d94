namespace GarteVia.Core.GameBoost;

/// <summary>One running application with a window.</summary>
public sealed record RunningApp(int ProcessId, string Name, string Title, string Path, string? Description = null)
{
    /// <summary>The description when there is one, otherwise the process name.</summary>
    public string DisplayName =>
        Description is { Length: > 0 } ? Description.Trim() : Name;
}

/// <summary>Lists the user's visible application windows and asks them to close.</summary>
public interface IRunningApps
{
    /// <summary>
    /// Only apps with a visible window are listed, so background processes never reach the safety
    /// rules.
    /// </summary>
    IReadOnlyList<RunningApp> List();

    /// <summary>Asks the app to close.</summary>
    bool RequestClose(int processId);

    /// <summary>
    /// Used after RequestClose, since asking to close does not mean the app has gone.
    /// </summary>
    bool HasExited(int processId);

    /// <summary>Opens the program again.</summary>
    string? Reopen(string path);

    /// <summary>True when any of the given programs is running.</summary>
    bool IsRunning(IReadOnlyCollection<string> programs) =>
        List().Any(a => GameBoostRules.IsProgram(a, programs));
}
