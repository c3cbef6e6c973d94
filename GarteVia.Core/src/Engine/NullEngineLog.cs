namespace GarteVia.Core.Engine;

/// <summary>
/// Swallows everything. Useful when an engine path runs somewhere no host log has been wired yet.
/// </summary>
public sealed class NullEngineLog : IEngineLog
{
    /// <summary>
    /// One shared instance is enough because the log holds no state.
    /// </summary>
    public static NullEngineLog Instance { get; } = new();

    public void Info(string message) { }
    public void Warn(string message) { }
    public void Error(string message) { }
}
