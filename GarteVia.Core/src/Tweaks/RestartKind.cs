namespace GarteVia.Core.Tweaks;

/// <summary>What an applied change still needs before it fully takes effect.</summary>
public enum RestartKind
{
    /// <summary>
    /// Ordered by how disruptive the step is, so the largest needed step wins.
    /// </summary>
    None,
    SignOut,
    Restart,
}
