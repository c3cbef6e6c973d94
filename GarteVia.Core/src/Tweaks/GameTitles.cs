using System.Linq;

namespace GarteVia.Core.Tweaks;

/// <summary>
/// Game titles as objects rather than bare strings: each title carries its display name and the
/// other names it is known by.
/// </summary>
public static class GameTitles
{
    // The UDP games, in the registry's order.
    public static GameTitle Fortnite { get; } = new("Fortnite");
    /// <summary>
    /// Display names are kept as each game writes them, so VALORANT stays in capitals; the aliases
    /// are the other names each game is matched by.
    /// </summary>
    public static GameTitle Valorant { get; } = new("VALORANT");
    public static GameTitle CounterStrike2 { get; } = new("Counter-Strike 2", "CS2", "Counter-Strike", "Counter Strike", "CS:GO", "CSGO");
    public static GameTitle ApexLegends { get; } = new("Apex Legends", "Apex");
    public static GameTitle CallOfDuty { get; } = new("Call of Duty", "CoD", "Warzone");
    public static GameTitle Overwatch2 { get; } = new("Overwatch 2", "Overwatch");
    public static GameTitle RocketLeague { get; } = new("Rocket League");
    public static GameTitle RainbowSixSiege { get; } = new("Rainbow Six Siege", "Rainbow Six", "R6");
    public static GameTitle MarvelRivals { get; } = new("Marvel Rivals");
    public static GameTitle LeagueOfLegends { get; } = new("League of Legends");
    public static GameTitle Dota2 { get; } = new("Dota 2", "Dota");
    public static GameTitle Pubg { get; } = new("PUBG", "PlayerUnknown's Battlegrounds");
    // TCP games: not part of the UDP list, but part of every game the tool names.
    public static GameTitle Minecraft { get; } = new("Minecraft");
    public static GameTitle WorldOfWarcraft { get; } = new("World of Warcraft");

    /// <summary>The UDP games, in the registry's order.</summary>
    public static IReadOnlyList<GameTitle> Udp { get; } =
    [
        Fortnite, Valorant, CounterStrike2, ApexLegends, CallOfDuty, Overwatch2,
        RocketLeague, RainbowSixSiege, MarvelRivals, LeagueOfLegends, Dota2, Pubg,
    ];

    /// <summary>
    /// Udp first, then the TCP games, so All keeps the registry's UDP order and ends with Minecraft
    /// and World of Warcraft.
    /// </summary>
    public static IReadOnlyList<GameTitle> All { get; } = [.. Udp, Minecraft, WorldOfWarcraft];

    /// <summary>
    /// Every game but the given one.
    /// </summary>
    public static IReadOnlyList<GameTitle> AllBut(GameTitle game)
    {
        // Compares by GameTitle equality, so a title equal to no entry leaves all fourteen games
        // in the result.
        return [.. All.Where(g => g != game)];
    }
}
