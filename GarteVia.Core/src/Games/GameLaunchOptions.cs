/*
 * Holds a fixed table of launch options for six games and turns its wording into a flat list of
 * sentences. Each game entry is a record with five parts: the game's name, where its launch
 * options are typed in, the options that do something, the options that do not help, and an
 * optional note. A static list holds all the entries, built once when the class is first used. A
 * text method reads from that list and never changes it.
 */
using System.Collections;
using System.Linq;
using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Games;

/// <summary>
/// Extra words you can put in when you start a popular game. Some of them really
/// do raise FPS, some only cap it, and the ones most people still pass at this
/// game do neither, or did once but stopped working when the game changed.
/// </summary>
public sealed record GameLaunchOptions(
    string Game,
    string Where,
    IReadOnlyList<LaunchOption> Options,
    IReadOnlyList<LaunchMyth> Myths,
    string? Note = null);

/// <summary>
/// Texts reads All lazily, so its strings are produced each time it is enumerated. For each game it
/// yields Where first, then Note if there is one, then What and Effect for each option, then Why
/// for each myth. The game's own name is not included. Distinct keeps the first copy of a string
/// and drops later exact copies, and it compares case. For example, VALORANT gives just two
/// strings, its Where and its Note, because its option and myth lists are empty. A null Note
/// becomes an empty sequence, so no null ever reaches the output.
/// </summary>
public static class LaunchOptions
{
    /// <summary>
    /// Every sentence the page prints from this table.
    /// </summary>
    public static IEnumerable<string> Texts() =>
        All.SelectMany(g => new[] { g.Where }
            .Concat(g.Note is null ? [] : new[] { g.Note })
            .Concat(g.Options.SelectMany(o => new[] { o.What, o.Effect }))
            .Concat(g.Myths.Select(m => m.Why)))
        .Distinct(StringComparer.Ordinal);

    /// <summary>
    /// Each entry fills GameLaunchOptions by position: name, Where, Options, Myths, then Note.
    /// Counter-Strike 2 passes no fifth value, so its Note is null. Options entries take three
    /// strings and myths take two. The list order sets the order in which Texts yields strings.
    /// Rainbow Six Siege has myths but no options. VALORANT and Overwatch 2 have both lists empty
    /// and rely on their Note alone.
    /// </summary>
    public static IReadOnlyList<GameLaunchOptions> All { get; } =
    [
        new(
            "Counter-Strike 2",
            "Steam › Library › right-click Counter-Strike 2 › Properties › General › Launch options. Put them on one line, with a space between.",
            [
                new("+fps_max 0", "Sets CS2's frame cap when it starts: 0 for none, or a number such as 237.",
                    "A cap, not a boost. FPS Limiter can set it for you in autoexec.cfg instead."),
                new("-vulkan", "Uses CS2's Vulkan renderer instead of DirectX 11.",
                    "Faster on some PCs, slower or stuttery on others: measure both with Measure FPS before you keep it."),
                new("-allow_third_party_software", "Turns off Trusted Mode so OBS Game Capture can record CS2.",
                    "No FPS change. Valve says it may lower your Trust Factor: OBS Window Capture works without it."),
                new("+exec autoexec", "Runs your autoexec.cfg when CS2 starts.",
                    "Nothing by itself: it makes sure your autoexec settings apply."),
            ],
            [
                new("-tickrate 128", "CS2 servers run at a fixed 64 tick with sub-tick updates: it does nothing."),
                new("-novid", "A CS:GO option. CS2 has no intro video to skip."),
                new("-high", "No proven gain, and some players report crashes."),
                new("-threads", "Can hurt on processors with performance and efficiency cores: CS2 picks its own threads."),
                new("-nojoy", "No measurable effect in CS2."),
            ]),

        new(
            "Apex Legends",
            "EA app: Library › Apex Legends › Manage › View properties › Advanced launch options. Steam: right-click Apex Legends › Properties › General › Launch options.",
            [
                new("+fps_max 144", "Caps FPS at the number you give (EA's own instructions).",
                    "A cap, not a boost. A few FPS below your monitor's refresh rate is a good start."),
            ],
            [
                new("-eac_launcher_settings SettingsDX12.json", "Obsolete: DirectX 12 is the default now. Remove it, and any DirectX 11 version, if you still have them."),
                new("-preload", "No proven gain, and players report freezes."),
                new("-high", "No proven gain, and players report instability."),
                new("-dev", "Skips the intro, but players report crashes and a flickering HUD."),
                new("-novid", "Reported to do nothing now."),
            ],
            "To see your FPS, use Settings › Gameplay › Performance Display."),

        new(
            "Fortnite",
            "Epic Games Launcher › your profile › Settings › Fortnite: tick Additional Command Line Arguments, then type them in the box.",
            [
                new("-d3d12 -FeatureLevelEs31", "Starts Fortnite in Performance mode (Epic's own fix when the mode won't stay saved).",
                    "The one real FPS gain on a weak PC: a lighter renderer that looks plainer. Game Settings can turn it on for you."),
                new("-d3d12 -sm6", "Starts Fortnite in DirectX 12 mode (Epic's own fix when the mode won't stay saved).",
                    "A mode choice, not a boost."),
            ],
            [
                new("-USEALLAVAILABLECORES", "No measured gain: Fortnite already uses your processor's cores."),
                new("-dx11", "DirectX 11 was removed from Fortnite."),
                new("-FPS", "Fixes the engine's update rate for testing. It doesn't unlock FPS."),
                new("-lanplay", "For games on a local network. No effect online."),
                new("-NOTEXTURESTREAMING", "Uses more video memory and loads more slowly: risky on graphics cards with little memory."),
            ],
            "Many arguments together can stop Fortnite signing in: keep the box empty unless you need one."),

        new(
            "Rainbow Six Siege",
            "Ubisoft Connect: the game's page › Properties › Game launch arguments. Steam: right-click it › Properties › General › Launch options.",
            [],
            [
                new("Vulkan", "Vulkan was removed in 2024: Siege now runs on DirectX 12."),
                new("/belaunch -be", "Starts Siege without BattlEye: only offline modes, and no faster."),
            ],
            "Siege has no launch options that help performance: use its own settings, or Game Settings here."),

        new(
            "VALORANT",
            "The Riot Client has no box for launch options.",
            [],
            [],
            "VALORANT has no supported launch options. Every setting, including its frame limit, is in the game's own Video settings."),

        new(
            "Overwatch 2",
            "Battle.net › Overwatch 2 › the gear next to Play › Game Settings › Additional command line arguments.",
            [],
            [],
            "Blizzard documents no launch options that help performance: use the game's own Video settings."),
    ];
}
