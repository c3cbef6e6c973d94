/*
 * Describes three frame-cap tweaks and the catalog entries that hold them. Two classes turn a
 * parsed option string into NVIDIA driver setting changes through NvidiaCapOption.ParseList, one
 * NvidiaDrsChange per entry, aimed at the Global profile or at a per-program profile. The third
 * writes an fps_max line into the game's autoexec.cfg as a CfgCvarChange. Each class validates the
 * option in its TweakChoice and checks it again in Describe, which returns an empty list whenever
 * the option fails or the machine can't take the change. FrameCapTweaks holds one configured
 * instance of each, with its texts, flags and applicability rules.
 */
using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.Games;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// NVIDIA Max Frame Rate, set through the driver's settings API at Global level or on a
/// per-game program profile.
/// </summary>
public sealed class NvidiaMaxFrameRateTweak : DeclarativeTweak
{
    /// <summary>
    /// Display name passed into every NvidiaDrsChange built by Change.
    /// </summary>
    public const string SettingName = "Max Frame Rate";

    /// <summary>
    /// Driver setting id, used both in the declared target patterns and in each change, so the two
    /// always name the same setting.
    /// </summary>
    private const uint SettingId = NvidiaSettingIds.MaxFrameRate;

    /// <summary>
    /// IsValid accepts the option only when NvidiaCapOption.ParseList returns a list, and a null
    /// result rejects it. Checking the range and the value@exe form shown in the hint is left to
    /// ParseList.
    /// </summary>
    private static readonly TweakChoice ChoiceDefinition = new(
        "Frame rate cap", [], true,
        IsValid: o => GarteVia.Core.Games.NvidiaCapOption.ParseList(o) is not null,
        Hint: "Use 0 (off) or 20–1000, optionally for one game: 237@cs2.exe.",
        false);

    public override TweakChoice? Choice => ChoiceDefinition;

    /// <summary>
    /// The first pattern covers the setting at Global level, and the second, with its ** segment,
    /// covers program profiles. The interpolation writes the id as eight hex digits, and then the
    /// whole string is upper-cased, so the text reads NVIDIA.DRS:GLOBAL/0X followed by those
    /// digits.
    /// </summary>
    public override IReadOnlyList<TargetPattern> DeclaredTargets => [
        new TargetPattern(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"nvidia.drs:GLOBAL/0x{SettingId:X8}").ToUpperInvariant()),
        new TargetPattern(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"nvidia.drs:PROGRAM/**/0x{SettingId:X8}").ToUpperInvariant())];

    /// <summary>Set the cap at Global level or on a per-game program profile.</summary>
    public static NvidiaDrsChange Change(DrsTarget target, int fps)
        => new(target, SettingId, (uint)fps, SettingName);

    /// <summary>
    /// Re-parses the option instead of relying on IsValid, so the result stays correct even for
    /// text that never passed validation.
    /// </summary>
    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context)
    {
        var options = NvidiaCapOption.ParseList(context.Option);
        // Unavailable holds a reason when the driver API can't be used. In that case, or when the
        // option doesn't parse, no change is described.
        if (options is null || context.Machine.Nvidia.Unavailable is not null)
        {
            return [];
        }

        // Builds one change per parsed entry, in the order ParseList returns them. For example, a
        // Global cap plus one game yields two NvidiaDrsChange objects that share the same setting
        // id.
        return [.. options.Select(o => Change(o.Target, o.Fps))];
    }
}

/// <summary>
/// Has the same shape as the frame-rate tweak, but every change writes the fixed forced-off value
/// instead of a number taken from the option.
/// </summary>
public sealed class NvidiaVsyncOffTweak : DeclarativeTweak
{
    public const string SettingName = "Vertical sync";

    private const uint SettingId = NvidiaSettingIds.VerticalSync;

    /// <summary>
    /// Value written for every target: the option only chooses where it goes, never what is
    /// written.
    /// </summary>
    private const uint VSyncOffValue = NvidiaSettingIds.VerticalSyncForceOff;

    private static readonly TweakChoice ChoiceDefinition = new(
        "Where to turn V-Sync off", [], true,
        IsValid: o =>
        {
            // Uses the same parser as the frame-rate cap, but here every entry must carry Fps 0,
            // so any entry with a frame number makes the whole option invalid.
            var options = GarteVia.Core.Games.NvidiaCapOption.ParseList(o);
            return options is not null && options.All(c => c.Fps == 0);
        },
        Hint: "Use off, optionally for one game: off@cs2.exe.",
        false);

    public override TweakChoice? Choice => ChoiceDefinition;

    /// <summary>
    /// Same Global and program-profile patterns as the frame-rate tweak, built from the vertical
    /// sync id.
    /// </summary>
    public override IReadOnlyList<TargetPattern> DeclaredTargets => [
        new TargetPattern(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"nvidia.drs:GLOBAL/0x{SettingId:X8}").ToUpperInvariant()),
        new TargetPattern(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"nvidia.drs:PROGRAM/**/0x{SettingId:X8}").ToUpperInvariant())];

    /// <summary>V-Sync off at Global level or on a per-game program profile.</summary>
    public static NvidiaDrsChange Change(DrsTarget target)
        => new(target, SettingId, VSyncOffValue, SettingName);

    /// <summary>The option string that turns V-Sync off at the given targets, in order.</summary>
    public static string OptionFor(IEnumerable<DrsTarget> targets) =>
        string.Join('|', targets.Select(t => t.Program is null ? "off" : "off@" + t.Program));

    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context)
    {
        var options = NvidiaCapOption.ParseList(context.Option);
        // The Fps check repeats IsValid's rule, so an option holding a real cap is never turned
        // into V-Sync changes. With any such entry, or with no driver API, the result is empty.
        if (options is null || options.Any(o => o.Fps != 0) || context.Machine.Nvidia.Unavailable is not null)
        {
            return [];
        }

        // Each entry's target becomes one forced-off change, and its Fps plays no part beyond the
        // check above.
        return [.. options.Select(o => Change(o.Target))];
    }
}

/// <summary>
/// Caps the frame rate by writing fps_max to the game's autoexec.cfg instead of touching driver
/// settings.
/// </summary>
public sealed class Cs2FpsMaxTweak : DeclarativeTweak
{
    /// <summary>
    /// Validity comes from FrameCap.TryParse alone, the same parser Describe uses, so a value that
    /// passes here also yields a number there.
    /// </summary>
    private static readonly TweakChoice ChoiceDefinition = new(
        "CS2 frame cap", [], true,
        IsValid: o => FrameCap.TryParse(o, out _),
        Hint: "Use 0 (unlimited) or 20–1000.",
        false);

    public override TweakChoice? Choice => ChoiceDefinition;

    /// <summary>
    /// A single pattern: any path that ends in the game's cfg folder autoexec.cfg, with the fps_max
    /// cvar after the bar. The literal is upper-cased like the NVIDIA patterns.
    /// </summary>
    public override IReadOnlyList<TargetPattern> DeclaredTargets => [
        new TargetPattern(@"cfg.cvar:**\STEAMAPPS\COMMON\COUNTER-STRIKE GLOBAL OFFENSIVE\GAME\CSGO\CFG\AUTOEXEC.CFG|fps_max"
            .ToUpperInvariant())];

    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context)
    {
        // The checks run in order and stop at the first failure: no option, an option FrameCap
        // rejects, no autoexec file found for this machine, or a game process still running. The
        // `is not { } file` pattern both tests for null and binds the file used below.
        if (context.Option is null || !FrameCap.TryParse(context.Option, out var fps)
            || CounterStrike2.AutoexecFile(context.Machine) is not { } file
            || context.Machine.GameFiles.AnyProcessRunning(CounterStrike2.ProcessNames))
        {
            return [];
        }

        // The cap is formatted with invariant culture, so 400 becomes the text 400 whatever the
        // user's locale. The game's process names and a label travel with the file, cvar name and
        // value.
        return [new CfgCvarChange(file, "fps_max",
            fps.ToString(System.Globalization.CultureInfo.InvariantCulture),
            CounterStrike2.ProcessNames, "CS2")];
    }
}

/// <summary>
/// Frame-cap tweaks: NVIDIA Max Frame Rate and V-Sync through the driver's settings API,
/// and Counter-Strike 2's own fps_max.
/// </summary>
public static class FrameCapTweaks
{
    /// <summary>
    /// ExcludeFromProfiles is set on this entry. AppliesWhen reports Yes only when at least one GPU
    /// has the NVIDIA vendor, and otherwise reports No with a localized reason. NoChangesReason
    /// matches Describe's empty result when the driver API is missing.
    /// </summary>
    public static NvidiaMaxFrameRateTweak NvidiaMaxFrameRate { get; } = new()
    {
        Id = TweakId.Parse("fps.nvidia-max-frame-rate"),
        Source = new(
            Confidence.Documented,
            "Off.",
            ["https://github.com/NVIDIA/nvapi/blob/main/NvApiDriverSettings.h"],
            AppliesTo: "Windows 10 and 11 with NVIDIA driver 441.87 or newer"),
        Category = TweakCategory.FpsLimiter,
        WhatCanHappen = ["FPS counters show the cap: frames above it aren't drawn.",
            "The game picks up the change the next time it starts."],
        Name = "NVIDIA Max Frame Rate",
        ShortDescription = "Caps frames per second in the NVIDIA driver, for every game or for one game.",
        Details = new(
            "NVIDIA Control Panel › Manage 3D settings › Max Frame Rate, in Global settings or in one game's program profile, set through the driver's own settings API. If the game has no NVIDIA profile, one named \"Combo's Tweaks – game.exe\" is created.",
            "A steady cap often feels smoother than a higher FPS that jumps around, and keeps G-SYNC/FreeSync in range.",
            "Press Restore on the FPS Limiter page: the exact old value comes back (or none, so NVIDIA's preset or Global applies). A profile Combo's Tweaks created is removed again.",
            [
                new(SideEffectKind.Other, "Frames above the cap aren't drawn, so FPS counters show the cap."),
                new(SideEffectKind.Other, "The game picks up the change the next time it starts."),
            ],
            "With G-SYNC + Reflex, NVIDIA may already cap slightly below your refresh rate — that's normal."),
        Impact = Impact.Situational,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles,
        Keywords = ["FPS cap", "frame rate limit", "max frame rate", "NVIDIA", "G-SYNC", "FreeSync", "fps limiter"],
        AppliesWhen = system => system.Gpus.Any(g => g.Vendor == GpuVendor.Nvidia)
            ? Applicability.Yes
            : Applicability.No(Loc.T("No NVIDIA graphics card was found on this PC.")),
        NoChangesReason = "The NVIDIA driver's settings API isn't available. The FPS Limiter page shows the steps to set it by hand.",
    };

    /// <summary>
    /// Same applicability rule and flags as the frame-rate entry, but its NoChangesReason gives the
    /// manual Control Panel path instead of pointing to the limiter page.
    /// </summary>
    public static NvidiaVsyncOffTweak NvidiaVsyncOff { get; } = new()
    {
        Id = TweakId.Parse("fps.nvidia-vsync-off"),
        Source = new(
            Confidence.Documented,
            "Use the 3D application setting.",
            ["https://github.com/NVIDIA/nvapi/blob/main/NvApiDriverSettings.h"],
            AppliesTo: "Windows 10 and 11 with an NVIDIA driver"),
        Category = TweakCategory.FpsLimiter,
        WhatCanHappen = ["You may see tearing: a line across the picture when you turn fast.",
            "The game picks up the change the next time it starts."],
        Name = "NVIDIA V-Sync off",
        ShortDescription = "Turns Vertical sync off in the NVIDIA driver, for every game or for some games, so FPS can go past your refresh rate.",
        Details = new(
            "NVIDIA Control Panel › Manage 3D settings › Vertical sync, set to Off in Global settings or in a game's program profile, through the driver's own settings API.",
            "With V-Sync on, a game never goes past your monitor's refresh rate, whatever its own frame cap says.",
            "Press Restore on the FPS Limiter page, or use Undo everything: the exact old value comes back (or none, so NVIDIA's preset or Global applies).",
            [
                new(SideEffectKind.Appearance, "You may see tearing: a line across the picture when you turn fast."),
                new(SideEffectKind.Other, "The game picks up the change the next time it starts."),
            ],
            "Above the refresh rate you get a little less input delay, not a smoother picture. With G-SYNC, a cap a few FPS below the refresh rate is often smoother."),
        Impact = Impact.Situational,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles,
        Keywords = ["V-Sync", "vertical sync", "FPS cap", "uncapped", "unlimited", "NVIDIA", "fps limiter"],
        AppliesWhen = system => system.Gpus.Any(g => g.Vendor == GpuVendor.Nvidia)
            ? Applicability.Yes
            : Applicability.No(Loc.T("No NVIDIA graphics card was found on this PC.")),
        NoChangesReason = "The NVIDIA driver's settings API isn't available. Turn Vertical sync off in NVIDIA Control Panel › Manage 3D settings.",
    };

    /// <summary>
    /// Sets no AppliesWhen. Instead, DoesntHelpIn lists every game title except the one this tweak
    /// edits. NoChangesReason covers two of Describe's empty cases: the game not found, or still
    /// running.
    /// </summary>
    public static Cs2FpsMaxTweak Cs2FpsMax { get; } = new()
    {
        Id = TweakId.Parse("game.cs2-fps-max"),
        Source = new(
            Confidence.CommunityVerified,
            "fps_max 400.",
            ["https://github.com/SteamTracking/GameTracking-CS2/blob/master/game/csgo/gameinfo.gi"],
            AppliesTo: "Windows 10 and 11"),
        Category = TweakCategory.FpsLimiter,
        WhatCanHappen = ["CS2 may only read autoexec.cfg with +exec autoexec in its launch options."],
        Name = "CS2 frame cap (fps_max)",
        ShortDescription = "Sets fps_max in Counter-Strike 2's own autoexec.cfg.",
        Details = new(
            "Only the fps_max line in Counter-Strike 2's autoexec.cfg (game\\csgo\\cfg). The file is created if it doesn't exist; every other line is left exactly as it was.",
            "A steady cap often feels smoother than a higher FPS that jumps around.",
            "Press Restore on the FPS Limiter page: the old fps_max line comes back, or ours is removed (and the file too, if Combo's Tweaks created it and nothing else is in it).",
            [
                new(SideEffectKind.Other, "CS2 may only read autoexec.cfg with +exec autoexec in its launch options."),
            ],
            "Close CS2 before saving or restoring."),
        Impact = Impact.Situational,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles,
        Keywords = ["CS2", "Counter-Strike", "fps_max", "FPS cap", "autoexec"],
        DoesntHelpIn = GameTitles.AllBut(GameTitles.CounterStrike2),
        NoChangesReason = "Counter-Strike 2 wasn't found in your Steam libraries, or it's running. Close CS2 and try again.",
    };
}
