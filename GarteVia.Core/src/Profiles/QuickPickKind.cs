namespace GarteVia.Core.Profiles;

/// <summary>Which control a choice is drawn with.</summary>
public enum QuickPickKind
{
    /// <summary>
    /// One on or off choice.
    /// </summary>
    Switch,
    /// <summary>
    /// An ordered set of levels.
    /// </summary>
    Steps,
    /// <summary>
    /// Several settings grouped as one choice.
    /// </summary>
    Settings,
}
