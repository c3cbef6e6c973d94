namespace GarteVia.Core.Games;

/// <summary>The frame caps offered for one click.</summary>
public enum CapPreset
{
    SyncSafe,
    MatchRefresh,
    Custom,
    Unlimited,
}
