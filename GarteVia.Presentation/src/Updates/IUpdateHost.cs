namespace GarteVia.Presentation.Updates;

/// <summary>What an update needs from the window.</summary>
public interface IUpdateHost
{
    /// <summary>
    /// Hide and Show let an update step away and come back if it does not exit.
    /// </summary>
    void HideWindow();

    void ShowWindow();

    /// <summary>
    /// Ends the app so that the update can replace it.
    /// </summary>
    void ExitForUpdate();
}

/// <summary>Where the update overlay stands.</summary>
public enum UpdateStage
{
    /// <summary>
    /// Closed is zero, so a default stage shows no overlay.
    /// </summary>
    Closed = 0,
    WhatsNew = 1,
    Working = 2,
    Restarting = 3,
    Failed = 4
}
