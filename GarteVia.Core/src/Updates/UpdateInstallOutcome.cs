namespace GarteVia.Core.Updates;

/// <summary>Every result the installer can return, named by what it means here.</summary>
public enum UpdateInstallOutcome
{
    /// <summary>
    /// The installer started.
    /// </summary>
    Started,
    NothingChanged,
    /// <summary>
    /// The old version was put back after a failure.
    /// </summary>
    PutBack,
    /// <summary>
    /// The install needs the user to act.
    /// </summary>
    NeedsHand,
}
