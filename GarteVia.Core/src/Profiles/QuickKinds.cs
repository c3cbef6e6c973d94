namespace GarteVia.Core.Profiles;

/// <summary>The group a Quick Optimise pick sits in.</summary>
public enum QuickGroup
{
    Power,
    Gaming,
    Input,
    Network,
    Storage,
    Privacy,
    CleanerWindows,
}

/// <summary>
/// Whether the quick optimise has been run, and whether it is still in effect.
/// </summary>
public enum QuickOptimiseState
{
    /// <summary>
    /// Kept apart from AllUndone, so the first run is shown differently from a rerun.
    /// </summary>
    NeverRun,
    AllUndone,
    Optimised,
}
