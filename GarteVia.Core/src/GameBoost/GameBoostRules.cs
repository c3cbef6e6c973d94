using System.Collections;

using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;

namespace GarteVia.Core.GameBoost;

// Pure(ish) functions over plain data so the safety rules stay unit-testable without enumerating
// the machine's real processes.

/// <summary>What Game Boost does.</summary>
public static class GameBoostRules
{
    /// <summary>How many weeks Windows Update is paused for.</summary>
    public const string UpdatePauseWeeks = "1";

    /// <summary>Windows itself, and the background programs that keep the machine (or the user) going.</summary>
    private static readonly HashSet<string> SystemParts = new(StringComparer.OrdinalIgnoreCase)
    {
        // Shell and session.
        "explorer", "dwm", "csrss", "winlogon", "wininit", "services", "lsass", "smss", "svchost",
        "fontdrvhost", "sihost", "ctfmon", "taskhostw", "RuntimeBroker", "SearchHost",
        "SearchApp", "StartMenuExperienceHost", "ShellExperienceHost", "TextInputHost",
        "SystemSettings", "ApplicationFrameHost", "LockApp", "conhost", "audiodg", "Taskmgr",

        // Security.
        "SecurityHealthSystray", "SecHealthUI", "MsMpEng", "NisSrv",

        // Background services that are safe to leave alone.
        "GarteVia", "WidgetService", "Widgets", "PhoneExperienceHost",
        "dllhost", "backgroundTaskHost"
    };

    /// <summary>Anti-cheat programs; never offered.</summary>
    private static readonly HashSet<string> AntiCheat = new(StringComparer.OrdinalIgnoreCase)
    {
        "EasyAntiCheat", "EasyAntiCheat_EOS", "EasyAntiCheat_Setup",
        "BEService", "BEService_x64", "BattlEye", "vgc", "vgtray", "vgk",
        "FACEIT", "FACEITService", "faceitclient",
        "EAAntiCheat.GameService", "EAAntiCheat.GameServiceLauncher",
        "PnkBstrA", "PnkBstrB", "GameGuard", "GameMon", "nProtect",
        "xigncode", "x3", "mhyprot",
        "EOSOverlayRenderer", "Javelin", "atvi-randgrid_sr"
    };

    /// <summary>Why this app can't be offered; null means it can.</summary>
    public static string? Protected(RunningApp app, string windowsFolder = @"C:\Windows")
    {
        ArgumentNullException.ThrowIfNull(app);

        // Names may arrive with or without ".exe"; the lists hold bare names, so "vgc.exe" and
        // "vgc" match alike.
        var name = app.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? app.Name[..^4]
            : app.Name;

        // Anti-cheat is checked first and also by substring, so unlisted variants such as
        // "FooAntiCheatService" are still never offered.
        if (AntiCheat.Contains(name) || name.Contains("AntiCheat", StringComparison.OrdinalIgnoreCase))
        {
            return "anti-cheat";
        }

        if (SystemParts.Contains(name))
        {
            return "part of Windows";
        }

        // Without a path the app can't be placed under the Windows folder or reopened later, so it
        // is withheld.
        if (app.Path is null)
        {
            // Returned before the folder test, which would otherwise fail on a null path.
            return "couldn't be identified";
        }

        // Anything installed under the Windows folder is part of Windows.
        if (app.Path.StartsWith(windowsFolder.TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase))
        {
            return "part of Windows";
        }

        return null;
    }

    /// <summary>The running apps safe to offer, one per program path, sorted by name.</summary>
    public static IReadOnlyList<RunningApp> Pickable(IEnumerable<RunningApp> apps, string windowsFolder = @"C:\Windows")
    {
        // Protected apps are dropped before grouping, so a group never picks a protected window as
        // its representative.
        var pickable = apps
            .Where(a => Protected(a, windowsFolder) is null)
            .GroupBy(a => a.Path, StringComparer.OrdinalIgnoreCase)      // the same program can have several windows open.
            .Select(same => same.First());

        // Copied into a list so the lazy query runs once and callers get a fixed snapshot.
        var ordered = new List<RunningApp>();
        ordered.AddRange(pickable.OrderBy(a => a.DisplayName, StringComparer.OrdinalIgnoreCase));

        return ordered.AsReadOnly();
    }

    /// <summary>Whether the app is one of these programs: a full path, or a file name.</summary>
    public static bool IsProgram(RunningApp app, IEnumerable<string> programs)
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(programs);

        // The file name is the text after the last backslash, e.g. "C:\Games\x\steam.exe" gives
        // "steam.exe"; without a path the name plus ".exe" stands in.
        var file = app.Path is { } path ? path[(path.LastIndexOf('\\') + 1)..] : app.Name + ".exe";

        // An entry with a backslash is a full path and must match exactly; a bare entry matches by
        // file name, so "steam.exe" catches it wherever installed.
        return programs.Any(p => p.Contains('\\', StringComparison.Ordinal)
            ? string.Equals(app.Path, p, StringComparison.OrdinalIgnoreCase)
            : string.Equals(file, p, StringComparison.OrdinalIgnoreCase)
              || string.Equals(app.Name + ".exe", p, StringComparison.OrdinalIgnoreCase));
    }

    // The catalogue's own tweaks that Game Boost switches.
    public static ITweak PowerPlan => FpsTweaks.UltimatePerformance;
    /// <summary>
    /// These return the catalogue's shared instances, so ids compare equal with tweaks chosen
    /// elsewhere.
    /// </summary>
    public static ITweak Notifications => GeneralTweaks.NotificationsOff;
    /// <summary>
    /// Only this tweak takes an option, see OptionsFor.
    /// </summary>
    public static ITweak WindowsUpdate => CoreTweaks.WindowsUpdatePause;

    /// <summary>The option for the Windows Update tweak: a one-week pause.</summary>
    public static IReadOnlyDictionary<TweakId, string> OptionsFor(IEnumerable<ITweak> tweaks) =>
        tweaks.Where(t => t.Id == WindowsUpdate.Id)
              .ToDictionary(t => t.Id, _ => UpdatePauseWeeks);
}
