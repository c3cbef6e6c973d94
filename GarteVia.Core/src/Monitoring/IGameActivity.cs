namespace GarteVia.Core.Monitoring;

/// <summary>Reads whether a game is in the foreground. Never writes, never injects.</summary>
public interface IGameActivity
{
    /// <summary>The running game, or null when none.</summary>
    string? RunningGame { get; }
    /// <summary>
    /// Raised when RunningGame changes, including when a game closes and it becomes null.
    /// </summary>
    event EventHandler Changed;
}
