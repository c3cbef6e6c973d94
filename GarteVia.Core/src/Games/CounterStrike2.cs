/*
 * Finds the CS2 install by checking each Steam library's Counter-Strike Global Offensive folder
 * for game\bin\win64\cs2.exe and taking the first match. From that folder it builds the path to
 * autoexec.cfg, where the fps_max cvar is meant to go.
 */
using GarteVia.Core.Abstractions;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Games;

/// <summary>CS2: <c>cs2.exe</c> under a Steam library's <c>steamapps/common</c>.</summary>
public static class CounterStrike2
{
    public const string Name = "CS2";
    public const string Cvar = "fps_max";
    public static string LaunchOptionNote => "If CS2 doesn't pick it up, add +exec autoexec to CS2's launch options in Steam (Library › right-click Counter-Strike 2 › Properties › Launch options).".T();
    public static readonly IReadOnlyList<string> ProcessNames = ["cs2"];

    public static WinPath? GameFolder(IMachineReader machine)
        => Steam.Libraries(machine)
            .Select(l => l.Append("steamapps").Append("common").Append("Counter-Strike Global Offensive"))
            .Cast<WinPath?>()
            .FirstOrDefault(d => machine.GameFiles.FileExists(d!.Value.Append("game").Append("bin").Append("win64").Append("cs2.exe")));

    /// <summary>
    /// Null when no library holds cs2.exe. The autoexec.cfg file itself is not checked for
    /// existence.
    /// </summary>
    public static WinPath? AutoexecFile(IMachineReader machine)
        => GameFolder(machine) is { } folder ? folder.Append("game").Append("csgo").Append("cfg").Append("autoexec.cfg") : null;
}
