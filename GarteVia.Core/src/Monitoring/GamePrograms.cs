using System.Collections.Generic;
using System.Linq;
using GarteVia.Core.Games;

namespace GarteVia.Core.Monitoring;

/// <summary>Which exes count as a game: the catalog, Fortnite's processes and a list of other well-known games.</summary>
public static class GamePrograms
{
    /// <summary>Every exe recognized as a game.</summary>
    public static IReadOnlySet<string> Known { get; } = new HashSet<string>(
    [
        // Our catalog.
        .. KnownGames.All.Select(g => g.Exe),
        // Fortnite's processes other than its launcher.
        .. Games.Fortnite.ProcessNames.Where(n => !n.EndsWith("Launcher", StringComparison.Ordinal)).Select(n => n + ".exe"),
        // Games the catalog doesn't list.
        "RainbowSix_Vulkan.exe", "League of Legends.exe", "dota2.exe", "TslGame.exe", "EscapeFromTarkov.exe", "RobloxPlayerBeta.exe", "Minecraft.Windows.exe",
        // GTA 5 and GTA 5 Enhanced, FiveM, Elden Ring, Destiny 2, Battlefield 2042, Project 8, Hunt: Showdown, Sea of Thieves, Warframe and osu!.
        "GTA5.exe", "GTA5_Enhanced.exe", "FiveM.exe", "eldenring.exe", "destiny2.exe", "BF2042.exe", "project8.exe", "HuntGame.exe", "SoTGame.exe", "Warframe.x64.exe", "osu!.exe",
    ], StringComparer.OrdinalIgnoreCase);

    /// <summary>The game's canonical exe: any of Fortnite's non-launcher processes (compared case-insensitively) stands for Fortnite's first process name. Anything else passes through unchanged.</summary>
    public static string Canonical(string program)
    {
        // Launcher processes are excluded, so only the game's own processes are folded together; a
        // launcher name passes through unchanged.
        bool isLauncher = Games.Fortnite.ProcessNames.Any(n => !n.EndsWith("Launcher", StringComparison.Ordinal)
            && string.Equals(n + ".exe", program, StringComparison.OrdinalIgnoreCase));
        // All matching non-launcher processes map to the first listed process name with .exe
        // appended, so one game reads as one program whatever copy is running.
        return isLauncher ? Games.Fortnite.ProcessNames[0] + ".exe" : program;
    }
}
