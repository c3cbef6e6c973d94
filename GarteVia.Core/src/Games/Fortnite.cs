using System.Globalization;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Games;

/// <summary>
/// Fortnite's own graphics settings in its GameUserSettings.ini: the frame cap, V-Sync, the window mode,
/// the rendering mode, and the quality levels. Holds the texts the settings page shows, the recommended
/// choices for a machine, and the key changes that write a choice into the file.
/// </summary>
public static class Fortnite
{
    public const string Name = "Fortnite";

    /// <summary>Fortnite's process names, without the .exe.</summary>
    public static readonly IReadOnlyList<string> ProcessNames =
    [
        "FortniteClient-Win64-Shipping",
        "FortniteClient-Win64-Shipping_EAC_EOS",
        "FortniteClient-Win64-Shipping_BE",
        "FortniteLauncher",
    ];

    public const string Section = "/Script/FortniteGame.FortGameUserSettings";
    public const string RhiSection = "D3DRHIPreference";
    public const string PerformanceSection = "PerformanceMode";
    public const string ScalabilitySection = "ScalabilityGroups";

    /// <summary>The frame-rate caps on offer. 0 is unlimited.</summary>
    public static readonly IReadOnlyList<int> FrameRateCaps =
    [
        30, 60, 75, 90, 120, 144, 160, 165, 180, 200, 240, 360, 0,
    ];

    /// <summary>The quality groups that all get the OtherQuality level.</summary>
    public static readonly IReadOnlyList<string> QualityKeys =
    [
        "sg.ShadowQuality",
        "sg.PostProcessQuality",
        "sg.TextureQuality",
        "sg.EffectsQuality",
        "sg.FoliageQuality",
        "sg.ShadingQuality",
        "sg.GlobalIlluminationQuality",
        "sg.ReflectionQuality",
        "sg.LandscapeQuality",
    ];

    public static WinPath? SettingsFile(UserProfilePaths? user) =>
        user?.LocalAppData.Append("FortniteGame").Append("Saved").Append("Config").Append("WindowsClient")
            .Append("GameUserSettings.ini");

    public static string CapText(int cap) => cap == 0 ? Loc.T("Unlimited") : cap.ToString(CultureInfo.InvariantCulture) + " FPS";

    public static string WindowModeText(int mode) => mode switch
    {
        0 => Loc.T("Fullscreen"),
        1 => Loc.T("Borderless"),
        2 => Loc.T("Windowed"),
        _ => mode.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Quality levels 0 to 3: Low, Medium, High, Epic.
    /// </summary>
    public static string QualityText(int level) => level switch
    {
        0 => Loc.T("Low"),
        1 => Loc.T("Medium"),
        2 => Loc.T("High"),
        3 => Loc.T("Epic"),
        _ => level.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// The cap the settings page pre-selects, derived from what the machine actually is.
    /// On battery, or without a discrete GPU, it is 60; otherwise the highest listed cap that is not
    /// above the primary display's refresh rate (60 when that is unknown).
    /// </summary>
    public static int RecommendedCap(SystemInfo system)
    {
        ArgumentNullException.ThrowIfNull(system);
        var hasIntegratedOnly = system.Gpus.Where(g => g.IsPhysical)
            .All(g => !g.IsDiscrete); // no known physical GPU reads as integrated
        if (system.Power.OnBattery || hasIntegratedOnly)
        {
            return 60;
        }

        var hz = system.PrimaryRefreshRateHz ?? 60;
        return FrameRateCaps.Where(c => c != 0 && c <= hz).DefaultIfEmpty(60).Max();
    }

    /// <summary>
    /// The recommended choices: the recommended cap, V-Sync off, the window mode left as it is,
    /// Performance rendering mode, Medium view distance, Low for the other quality groups, and
    /// Performance mode's lowest mesh quality.
    /// </summary>
    public static FortniteChoices Recommended(SystemInfo system)
    {
        ArgumentNullException.ThrowIfNull(system);
        return new FortniteChoices(
            FrameRateLimit: RecommendedCap(system),
            VSync: false,
            WindowMode: null,
            PerformanceRendering: true,
            ViewDistance: 1,
            OtherQuality: 0,
            PerformanceMeshes: true);
    }

    /// <summary>Everything a file this tweak wrote is allowed to be.</summary>
    public static bool Validate(FortniteChoices choices) =>
        (choices.FrameRateLimit is not { } cap || FrameCap.IsValid(cap))
            && choices.WindowMode is not (not null and < 0 or > 2)
            && choices.ViewDistance is not (not null and < 0 or > 3)
            && choices.OtherQuality is not (not null and < 0 or > 3)
            && !choices.IsEmpty; // a choice that writes nothing is not valid

    /// <summary>
    /// The key changes that write <paramref name="choices"/> into <paramref name="file"/>. The quality and
    /// mesh keys are only changed where the game has already written them.
    /// </summary>
    public static IReadOnlyList<ChangeSpec> Changes(WinPath file, FortniteChoices choices, IniDocument current)
    {
        ArgumentNullException.ThrowIfNull(choices);
        ArgumentNullException.ThrowIfNull(current);

        IniKeyChange Set(string section, string key, string value, IniCodec codec, bool mayCreate)
            => new(file, section, key, IniCodecs.Format(codec, value), codec, ProcessNames, Name, mayCreate);

        var changes = new List<ChangeSpec>();
        if (choices.FrameRateLimit is { } cap)
        {
            changes.Add(Set(Section, "FrameRateLimit", cap.ToString(CultureInfo.InvariantCulture), IniCodec.UeFloat, false));
        }

        if (choices.VSync is { } vsync)
        {
            changes.Add(Set(Section, "bUseVSync", vsync ? "True" : "False", IniCodec.UeBool, false));
        }

        if (choices.WindowMode is { } mode)
        {
            // The window mode is kept in three keys; all three get the same value
            foreach (var key in new[] { "FullscreenMode", "LastConfirmedFullscreenMode", "PreferredFullscreenMode" })
            {
                changes.Add(Set(Section, key, mode.ToString(CultureInfo.InvariantCulture), IniCodec.Int, false));
            }
        }

        if (choices.PerformanceRendering == true)
        {
            changes.Add(Set(RhiSection, "PreferredRHI", "dx12", IniCodec.Text, true));
            changes.Add(Set(RhiSection, "PreferredFeatureLevel", "es31", IniCodec.Text, true));
        }

        if (choices.ViewDistance is { } view)
        {
            changes.Add(Set(ScalabilitySection, "sg.ViewDistanceQuality", view.ToString(CultureInfo.InvariantCulture), IniCodec.Int, false));
        }

        if (choices.OtherQuality is { } quality)
        {
            // The same level for every quality group; a key the game never wrote is left alone
            var written = current.KeysIn(ScalabilitySection).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var key in QualityKeys.Where(written.Contains))
            {
                changes.Add(Set(ScalabilitySection, key, quality.ToString(CultureInfo.InvariantCulture), IniCodec.Int, false));
            }
        }

        if (choices.PerformanceMeshes == true && current.Get(PerformanceSection, "MeshQuality") is not null)
        {
            changes.Add(Set(PerformanceSection, "MeshQuality", "0", IniCodec.Int, false));
        }

        return changes;
    }
}

/// <summary>
/// A driver frame cap as an option value: the FPS, and optionally the program it applies to
/// ("60" or "60@game.exe").
/// </summary>
public sealed record NvidiaCapOption(int Fps, string? Program)
{
    public string ToOption() => Fps.ToString(CultureInfo.InvariantCulture) + (Program is null ? string.Empty : "@" + Program);

    /// <summary>The value as typed, or null when it is not a valid cap with an optional valid program.</summary>
    public static NvidiaCapOption? Parse(string? option)
    {
        if (string.IsNullOrWhiteSpace(option))
        {
            return null;
        }

        var at = option.IndexOf('@', StringComparison.Ordinal);
        var capText = at < 0 ? option : option[..at];
        var path = at < 0 ? null : option[(at + 1)..].Trim();
        return FrameCap.TryParse(capText, out var fps) && (path is null || GameExe.IsValid(path, out _))
            ? new NvidiaCapOption(fps, path)
            : null;
    }

    /// <summary>The driver profile the cap goes into: the program's own, or the global one.</summary>
    public DrsTarget Target => Program is not null ? new DrsTarget(Program) : DrsTarget.Global;

    /// <summary>
    /// Several options joined by '|'. Null when any piece is invalid or two pieces name the same program.
    /// </summary>
    public static IReadOnlyList<NvidiaCapOption>? ParseList(string? option)
    {
        if (string.IsNullOrWhiteSpace(option))
        {
            return null;
        }

        var parts = option.Split('|').Select(Parse).ToList();
        return parts.Any(p => p is null)
            || parts.Select(p => p!.Target.Program?.ToUpperInvariant()).Distinct().Count() != parts.Count
            ? null
            : parts!;
    }

    public static string ToOption(IEnumerable<NvidiaCapOption> list) =>
        string.Join('|', list.Select(o => o.ToOption()));
}

/// <summary>
/// The one check for a typed game: a .exe file name, or a full path to one.
/// </summary>
public static class GameExe
{
    public static bool IsValid(string? program, out string? error)
    {
        error = null;
        var text = program?.Trim() ?? string.Empty;
        if (text.Length is 0 or > 260 || !text.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || text.Length == ".exe".Length)
        {
            error = Loc.T("Give a game's .exe file name (like cs2.exe) or its full path.");
        }
        else if (text.Any(c => char.IsControl(c) || c is '"' or '*' or '<' or '>' or '?' or '|'))
        {
            error = Loc.T("That isn't a valid file name.");
        }
        else if ((text.Contains('\\') || text.Contains('/') || text.Contains(':'))
            && !WinPath.TryParse(text, out _))
        {
            // a bare file name holds none of these, so anything that does must be a full path
            error = Loc.T("A path must be a full path, like C:\\Games\\Game\\Game.exe.");
        }

        return error is null;
    }
}

public sealed record KnownGame(string Name, string Exe);

/// <summary>
/// The games the program rows know by name, with their installed executable names.
/// </summary>
public static class KnownGames
{
    public static IReadOnlyList<KnownGame> All { get; } =
    [
        new("Fortnite", "FortniteClient-Win64-Shipping.exe"),
        new("Counter-Strike 2", "cs2.exe"),
        new("Apex Legends", "r5apex.exe"),
        new("Apex Legends (DirectX 12)", "r5apex_dx12.exe"),
        new("VALORANT", "VALORANT-Win64-Shipping.exe"),
        new("Overwatch 2", "Overwatch.exe"),
        new("Call of Duty", "cod.exe"),
        new("Rocket League", "RocketLeague.exe"),
        new("Rainbow Six Siege", "RainbowSix.exe"),
        new("Marvel Rivals", "Marvel-Win64-Shipping.exe"),
    ];

    public static string? NameFor(string? program) =>
        All.FirstOrDefault(g => string.Equals(
            g.Exe, DrsTarget.FileNameOf(program), StringComparison.OrdinalIgnoreCase))?.Name
        ?? DrsTarget.FileNameOf(program);
}
