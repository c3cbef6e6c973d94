/*
 * Describes two games that keep their choices in a settings file, and turns each into one tweak.
 * GameFileGames records, for each game, its file format and process names, plus a Files delegate.
 * That delegate lists each account folder (under Documents for Siege, under every Steam root's
 * userdata for CS2), appends the fixed file path, and keeps only files that exist. A missing
 * Documents folder gives an empty list. Each game also lists its settings: keys, options, codec
 * and, for some, a recommended value. GameFileTweaks passes each description through one shared
 * builder, so both tweaks carry the same wording, flags and risk.
 */
using System.Globalization;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Games;

/// <summary>
/// Games that store their choices in a settings file. Each describes its file's own format, the
/// places the file lives, and the settings that change frame rate or sharpness.
/// </summary>
public static class GameFileGames
{
    /// <summary>
    /// Frame cap choices built from Fortnite's cap list, so Siege offers the same caps. A cap of 0
    /// becomes "Unlimited"; any other cap, such as 144, gets the label "144 FPS" and the value
    /// "144". Values use the invariant culture, so they match what Cap returns. Static property
    /// initializers run in textual order, so this must stay above Siege. If Siege came first, it
    /// would be built while this is still null.
    /// </summary>
    private static IReadOnlyList<GameSettingOption> Caps { get; } =
        [.. Fortnite.FrameRateCaps
            .Select(c => new GameSettingOption(c == 0 ? "Unlimited" : c.ToString(CultureInfo.InvariantCulture) + " FPS", c.ToString(CultureInfo.InvariantCulture)))];

    /// <summary>
    /// Recommended frame cap for this machine as invariant text, used as the recommendation for
    /// Siege's fps-limit setting. Formatting it the same way as the values in Caps means the
    /// recommendation equals one option's value exactly.
    /// </summary>
    private static string Cap(SystemInfo system) =>
        Fortnite.RecommendedCap(system).ToString(CultureInfo.InvariantCulture);

    /// <summary>Rainbow Six Siege, in its `GameSettings.ini`.</summary>
    public static GameFileGame Siege { get; } = new()
    {
        Name = "Rainbow Six Siege",
        Id = TweakId.Parse("game.siege-settings"),
        Title = GameTitles.RainbowSixSiege,
        Format = GameFileFormat.Ini,
        ProcessNames = new[] {"RainbowSix", "RainbowSix_Vulkan", "RainbowSix_BE"},

        // The file only exists once the game has run, and is per account.
        Files = (machine, user) => user.Documents is { } documents
            ? machine.GameFiles.List(documents.Append("My Games").Append("Rainbow Six - Siege"), "*", folders: true)
                .Select(account => documents.Append("My Games").Append("Rainbow Six - Siege").Append(account)
                    .Append("GameSettings.ini"))
                .Where(machine.GameFiles.FileExists)
                .ToList()
            : [],
        FilePattern = @"ini.key:**\MY GAMES\RAINBOW SIX - SIEGE\*\GAMESETTINGS.INI|**",
        FileName = @"Documents\My Games\Rainbow Six - Siege\…\GameSettings.ini",

        Settings = new[]
        {
            new GameSetting(
                "fps-limit", "Frame rate limit",
                new[] {"FPSLimit"}, Caps, IniCodec.Int, Section: null,
                Recommend: system => Cap(system),
                Note: null,
                IsFrameCap: true),

            new GameSetting(
                "vsync", "V-Sync",
                new[] {"VSync"},
                new GameSettingOption[]
                {
                    new("Off", "0"),
                    new("Every frame", "1"),
                    new("Every 2 frames", "2"),
                },
                IniCodec.Int, null,
                system => "0"),

            new GameSetting(
                "window-mode", "Window mode",
                new[] {"WindowMode"},
                new GameSettingOption[]
                {
                    new("Fullscreen", "0"),
                    new("Windowed", "1"),
                    new("Borderless", "2"),
                },
                IniCodec.Int),

            new GameSetting(
                "reflex", "NVIDIA Reflex",
                new[] {"NVReflex"},
                new GameSettingOption[]
                {
                    new("Off", "0"),
                    new("On", "1"),
                    new("On + Boost", "2"),
                },
                IniCodec.Int,
                Note: "NVIDIA graphics only. Siege uses it when it runs with Vulkan."),
        },
    };

    /// <summary>Counter-Strike 2, in its `cs2_video.txt`.</summary>
    public static GameFileGame Cs2 { get; } = new()
    {
        Name = "Counter-Strike 2",
        Id = TweakId.Parse("game.cs2-video-settings"),
        Title = GameTitles.CounterStrike2,
        Format = GameFileFormat.KeyValues,
        ProcessNames = CounterStrike2.ProcessNames,

        Files = (machine, _) => Steam.Roots(machine)
            .SelectMany(root => machine.GameFiles.List(root.Append("userdata"), "*", folders: true)
                .Select(account => root.Append("userdata").Append(account).Append("730")
                    .Append("local").Append("cfg").Append("cs2_video.txt")))
            .Where(machine.GameFiles.FileExists)
            .ToList(),
        FilePattern = @"cfg.cvar:**\730\LOCAL\CFG\CS2_VIDEO.TXT|**",
        FileName = @"Steam\userdata\…\730\local\cfg\cs2_video.txt",

        Settings = new[]
        {
            new GameSetting(
                "vsync", "V-Sync",
                new[] {"setting.mat_vsync"},
                new GameSettingOption[]
                {
                    new("Off", "0"),
                    new("On", "1"),
                },
                IniCodec.Text, null, system => "0"),

            new GameSetting(
                "reflex", "NVIDIA Reflex",
                new[] {"setting.r_low_latency"},
                new GameSettingOption[]
                {
                    new("Off", "0"),
                    new("On", "1"),
                    new("On + Boost", "2"),
                },
                IniCodec.Text, Note: "NVIDIA graphics only."),

            new GameSetting(
                "shader-detail", "Shader detail",
                new[] {"setting.shaderquality"},
                new GameSettingOption[]
                {
                    new("Low", "0"),
                    new("High", "1"),
                },
                IniCodec.Text),

            new GameSetting(
                "msaa", "Multisampling anti-aliasing",
                new[] {"setting.msaa_samples"},
                new GameSettingOption[]
                {
                    new("None", "0"),
                    new("2x MSAA", "2"),
                    new("4x MSAA", "4"),
                    new("8x MSAA", "8"),
                },
                IniCodec.Text),
        },
    };

    /// <summary>
    /// Games in a fixed order, Siege then Cs2. This line must stay below both game properties, or
    /// it would capture nulls during static initialization. Texts walks only this list, so a game
    /// left out of it has no labels checked. For each setting, Texts yields only the option labels
    /// marked as translated, plus the setting's label, its note and the game's caution when
    /// present. Ordinal Distinct then collapses repeats, such as the "Off" option and the "V-Sync"
    /// label that both games share.
    /// </summary>
    public static IReadOnlyList<GameFileGame> All { get; } = new[] {Siege, Cs2};

    /// <summary>Every label a user can see, so translation coverage tests can walk them.</summary>
    public static IEnumerable<string> Texts() =>
        All.SelectMany(g => g.Settings
            .SelectMany(s => s.Options.Where(o => o.IsTranslated).Select(o => o.Label).Append(s.Label)
                .Concat(s.Note is null ? [] : [s.Note]))
            .Concat(g.Caution is null ? [] : [g.Caution]))
        .Distinct(StringComparer.Ordinal);
}

/// <summary>
/// The tweaks that change a game's own settings file.
///
/// <para>One tweak per game, carrying the whole screen's worth of settings. Each key is its own
/// switch, so picking only the frame cap changes only the frame cap: the others stay exactly as
/// the game left them, and <c>Restore original</c> puts back the keys that were written.</para>
/// </summary>
public static class GameFileTweaks
{
    /// <summary>
    /// Builds one GameFileSettingsTweak for a game, with text and flags common to every such tweak.
    /// The tweak reuses the game's Id, so the tweak and the game description share one identity.
    /// Its name appends " settings", giving for example "Counter-Strike 2 settings". DoesntHelpIn
    /// lists every title except the game's own. The tweak is per user and excluded from profiles.
    /// NoChangesReason inserts the game's name twice. Only the short description, the list of what
    /// it changes, the source and the keywords differ between games.
    /// </summary>
    private static GameFileSettingsTweak Make(GameFileGame game, TweakSource source, string shortDescription,
        string whatItChanges, IReadOnlyList<string> keywords) => new(game)
        {
            Id = game.Id,
            Source = source,
            Category = TweakCategory.Games,
            WhatCanHappen =
            [
                "Lower settings make the game look plainer.",
                "The game rewrites these if you change them in its own menu.",
            ],
            Name = game.Name + " settings",
            ShortDescription = shortDescription,
            Details = new TweakDetails(
                WhatItChanges: whatItChanges,
                Why: "A sensible frame cap with V-Sync off gives steadier frame times and less input delay on most PCs.",
                HowToUndo: "Press Restore original on the Game Settings page: each key goes back to what it was. Settings you change in the game later are kept.",
                SideEffects:
                [
                    new SideEffect(SideEffectKind.Appearance, "Lower quality settings make the game look plainer."),
                    new SideEffect(SideEffectKind.Other, "The game rewrites these if you change them in its own menu."),
                ],
                HonestyNote: "The recommended frame cap is a starting point, not a promise. Close the game before saving or restoring."),
            Impact = Impact.Situational,
            Risk = Risk.Safe,
            Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.PerUser,
            Keywords = keywords,
            DoesntHelpIn = GameTitles.AllBut(game.Title),
            NoChangesReason = game.Name + "'s settings file wasn't found, or " + game.Name +
                " is running. Launch it once, close it, then try again.",
        };

    /// <summary>Rainbow Six Siege.</summary>
    public static GameFileSettingsTweak Siege { get; } = Make(
        GameFileGames.Siege,
        new TweakSource(
            Confidence.CommunityVerified,
            "Whatever Rainbow Six Siege last saved.",
            new[]
            {
                "https://x.com/UbisoftSupport/status/1933535447679946931",
                "https://pastebin.com/LBQwWRh2",
            },
            "Windows 10 and 11"),
        "Frame cap, V-Sync, window mode and NVIDIA Reflex, saved into Rainbow Six Siege's own settings file.",
        "Only the keys you choose in Siege's GameSettings.ini (Documents › My Games › Rainbow Six - Siege), for every account on this PC. " +
        "The values are the ones the file's own comments list. Everything else in the file is left exactly as it was.",
        new[] {"Rainbow Six", "R6", "Siege", "FPS cap", "frame rate", "V-Sync", "Reflex", "game settings"});

    /// <summary>Counter-Strike 2.</summary>
    public static GameFileSettingsTweak Cs2 { get; } = Make(
        GameFileGames.Cs2,
        new TweakSource(
            Confidence.CommunityVerified,
            "Whatever Counter-Strike 2 last saved.",
            new[]
            {
                "https://cs2-config.example/cs2_video.txt",
                "https://steamcommunity.com/app/730/discussions/0/4352242432189028826",
            },
            "Windows 10 and 11"),
        "V-Sync, NVIDIA Reflex, shader detail and anti-aliasing, saved into Counter-Strike 2's own video settings file.",
        "Only the lines you choose in CS2's cs2_video.txt (Steam › userdata › your account › 730 › local › cfg), for every Steam account on this PC. " +
        "Everything else in the file is left exactly as it was. CS2's frame cap is on the FPS Limiter page.",
        new[] {"Counter-Strike 2", "CS2", "V-Sync", "Reflex", "MSAA", "video settings", "game settings"});

    /// <summary>
    /// Tweaks in the same order as GameFileGames.All. The two lists are separate, so a new game
    /// must be added to each one to appear both in the label walk and as a tweak. Like the games
    /// list, this must stay below the Siege and Cs2 properties so it is not filled with nulls.
    /// </summary>
    public static IReadOnlyList<GameFileSettingsTweak> All { get; } = new[] {Siege, Cs2};
}
