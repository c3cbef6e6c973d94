namespace GarteVia.Core.Crosshair;

/// <summary>How the saved crosshairs are ordered.</summary>
public enum CrosshairSort
{
    Default,
    RecentlyUsed,
    Name,
}
