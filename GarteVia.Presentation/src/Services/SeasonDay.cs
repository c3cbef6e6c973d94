namespace GarteVia.Presentation.Services;

/// <summary>Which seasonal day it is, if any.</summary>
public enum SeasonDay
{
    /// <summary>
    /// None is zero, so a default value means no seasonal day.
    /// </summary>
    None = 0,
    Christmas = 1,
    NewYear = 2
}
