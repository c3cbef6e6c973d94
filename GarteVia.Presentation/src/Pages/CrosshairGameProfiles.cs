using GarteVia.Core.Crosshair;
using GarteVia.Core.Games;

namespace GarteVia.Presentation.Pages;

/// <summary>Finds and names the games that have a crosshair of their own.</summary>
public static class CrosshairGameProfiles
{
    /// <summary>The profile one of whose programs is <paramref name="program"/>; null when none is.</summary>
    public static CrosshairGameProfile? For(IReadOnlyList<CrosshairGameProfile> profiles, string? program) =>
        profiles.FirstOrDefault(p => p.Matches(program));

    /// <summary>The game's name from its program: the catalog's name, otherwise the file name.</summary>
    public static string NameOf(string program) => KnownGames.NameFor(program) ?? program;

    /// <summary>The games that can still be given a crosshair: each once, leaving out those that have one.</summary>
    public static IEnumerable<CrosshairGameChoice> Choices(IEnumerable<CrosshairGameChoice> games, IReadOnlyList<CrosshairGameProfile> profiles) =>
        games.Where(g => g.Programs.Count > 0 && For(profiles, g.Programs[0]) is null)
             .DistinctBy(g => g.Programs[0], StringComparer.OrdinalIgnoreCase);
}
