namespace GarteVia.Presentation.Pages;

/// <summary>Whether a tweak card shows as applied.</summary>
public enum CardState
{
    /// <summary>
    /// Applied is zero, so a default CardState shows a card as applied.
    /// </summary>
    Applied = 0,
    NotApplied = 1
}
