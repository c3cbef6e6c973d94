namespace GarteVia.Presentation.Services;

/// <summary>A system-wide hotkey.</summary>
public interface IHotkeyHost
{
    /// <summary>False when the shortcut could not be registered.</summary>
    bool Register(string shortcut, Action pressed);

    /// <summary>
    /// Takes no shortcut, so it clears whatever Register set.
    /// </summary>
    void Unregister();

    /// <summary>
    /// The flag tells the host whether the cue is for a start or an end.
    /// </summary>
    void Cue(bool started);
}
