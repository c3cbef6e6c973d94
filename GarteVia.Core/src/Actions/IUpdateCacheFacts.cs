namespace GarteVia.Core.Actions;

/// <summary>What decides whether Windows Update's download cache may be emptied now.</summary>
public interface IUpdateCacheFacts
{
    /// <summary>A feature update is staged and would need its files again.</summary>
    bool FeatureUpdateStaged { get; }
    bool OnMeteredConnection { get; }
}
