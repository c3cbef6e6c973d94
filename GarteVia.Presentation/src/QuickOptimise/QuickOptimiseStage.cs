namespace GarteVia.Presentation.QuickOptimise;

/// <summary>Where an optimisation stands along its own line.</summary>
public enum QuickOptimiseStage
{
    /// <summary>
    /// Checking is zero, so a new optimisation starts by checking.
    /// </summary>
    Checking = 0,
    Review = 1,
    Running = 2,
    Done = 3
}
