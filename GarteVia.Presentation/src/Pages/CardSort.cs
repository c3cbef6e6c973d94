namespace GarteVia.Presentation.Pages;

/// <summary>The order the cards are shown in.</summary>
public enum CardSort
{
    /// <summary>
    /// Recommended is zero, so an unset sort gives the recommended order.
    /// </summary>
    Recommended = 0,
    Name = 1,
    Impact = 2,
    Risk = 3,
    Newest = 4
}
