namespace GarteVia.Presentation.Pages;

/// <summary>Under what standing a question to the assistant is asked.</summary>
public enum AiAskingAs
{
    /// <summary>
    /// Free is zero, so a default question is asked with no licence.
    /// </summary>
    Free = 0,
    Licence = 1,
    TestToken = 2
}
