namespace GarteVia.Presentation.Services;

/// <summary>Putting a user's own file somewhere of their own choosing.</summary>
public interface IFileSaver
{
    /// <summary>
    /// Saves after the user has chosen where, and gives back where it went, or
    /// null when they backed out.
    /// </summary>
    Task<string?> SaveTextAsync(string suggestedName, string filter, string content);
}
