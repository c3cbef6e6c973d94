namespace GarteVia.Presentation.Cards;

/// <summary>The colour one chip is painted in.</summary>
public enum ChipTone
{
    /// <summary>
    /// Neutral is zero, so a chip with no tone set paints neutral.
    /// </summary>
    Neutral = 0,
    Success = 1,
    Warning = 2,
    Danger = 3,
    Info = 4
}

/// <summary>What kind of chip it is.</summary>
public enum ChipKind
{
    Info = 0,
    Warning = 1,
    New = 2
}
