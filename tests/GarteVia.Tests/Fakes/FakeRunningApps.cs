using GarteVia.Core.GameBoost;

namespace GarteVia.Tests.Fakes;

/// <summary>The programs open on the desktop: a program asked to close goes at once, and one reopened is noted.</summary>
public sealed class FakeRunningApps(params RunningApp[] running) : IRunningApps
{
    public List<RunningApp> Running { get; } = [.. running];

    public List<string> Reopened { get; } = [];

    public IReadOnlyList<RunningApp> List() => [.. Running];

    public bool RequestClose(int processId) => Running.RemoveAll(a => a.ProcessId == processId) > 0;

    public bool HasExited(int processId) => Running.All(a => a.ProcessId != processId);

    public string? Reopen(string path)
    {
        Reopened.Add(path);
        return null;
    }
}
