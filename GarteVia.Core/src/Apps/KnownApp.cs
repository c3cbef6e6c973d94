using GarteVia.Core.Abstractions;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using GarteVia.Core.Startup;

namespace GarteVia.Core.Apps;

/// <summary>
/// A communication or media app we know the startup entry names of, so Optimise
/// only ever stops what it can name.
/// </summary>
public sealed record KnownApp(
    string Id,
    string Name,
    IReadOnlyList<string> DisplayNamePrefixes,
    IReadOnlyList<string> StartupNamePrefixes,
    string Advice,
    string? PolicyTweak = null)
{
    /// <summary>True when a raw startup entry belongs to this app.</summary>
    public bool OwnsStartupEntry(StartupItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Matching is by prefix on the approval value, so "Spotify" also owns "SpotifyWebHelper".
        // An app with no prefixes never owns an entry.
        return StartupNamePrefixes.Any(p => item.ApprovalValue.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>One installed program from an Add/Remove Programs entry.</summary>
public sealed record InstalledProgram(string DisplayName, string? DisplayIcon);

/// <summary>
/// Known apps and whether each is installed, read from the uninstall registry
/// keys rather than enumerating packages: this is the same list Windows shows in
/// Settings > Installed apps.
/// </summary>
public static class KnownApps
{
    /// <summary>
    /// All three keys are read in the 64-bit view; the 32-bit programs are reached through the
    /// explicit WOW6432Node path instead.
    /// </summary>
    private static readonly RegistryPath[] UninstallKeys =
    [
        RegistryPath.Parse(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", RegistryViewKind.Native64),
        RegistryPath.Parse(@"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", RegistryViewKind.Native64),
        RegistryPath.Parse(@"HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", RegistryViewKind.Native64),
    ];

    /// <summary>
    /// Ids and policy tweak names are matched elsewhere, so renaming one breaks that link; display
    /// and startup prefixes compare case-insensitively.
    /// </summary>
    public static KnownApp AdobeCreativeCloud { get; } = new(
        Id: "adobe", Name: "Adobe Creative Cloud",
        DisplayNamePrefixes: ["Adobe Creative Cloud"],
        StartupNamePrefixes: ["Adobe CCXProcess", "Adobe Creative Cloud", "CCXProcess"],
        Advice: "Creative Cloud and its CCXProcess helper start with Windows. Turning them off means Adobe app updates, Adobe Fonts and file sync only happen while Creative Cloud is open. Adobe Genuine Service is left alone: Adobe only supports uninstalling it.");

    public static KnownApp Brave { get; } = new(
        Id: "brave", Name: "Brave",
        DisplayNamePrefixes: ["Brave"],
        StartupNamePrefixes: [],
        Advice: "Stop Brave running in the background and sending usage pings, product analytics and crash reports (\"Brave: background & data off\" below). Updates aren't touched.",
        PolicyTweak: "app.brave-optimise");

    public static KnownApp Discord { get; } = new(
        Id: "discord", Name: "Discord",
        DisplayNamePrefixes: ["Discord"],
        StartupNamePrefixes: ["Discord"],
        Advice: "Discord starts with Windows. Turning that off here works even though Discord re-adds its startup entry on updates. Discord's updater isn't touched.");

    public static KnownApp Firefox { get; } = new(
        Id: "firefox", Name: "Mozilla Firefox",
        DisplayNamePrefixes: ["Mozilla Firefox"],
        StartupNamePrefixes: ["Mozilla-Firefox-"],
        Advice: "Stop Firefox sending telemetry and its default-browser agent reporting which browser you use (\"Firefox: telemetry off\" below). Updates aren't touched.",
        PolicyTweak: "app.firefox-optimise");

    public static KnownApp Chrome { get; } = new(
        Id: "chrome", Name: "Google Chrome",
        DisplayNamePrefixes: ["Google Chrome"],
        StartupNamePrefixes: ["GoogleChromeAutoLaunch_"],
        Advice: "Stop Chrome running in the background after you close it and sending usage and crash reports (\"Chrome: background off\" below). Updates aren't touched.",
        PolicyTweak: "app.chrome-optimise");

    public static KnownApp Edge { get; } = new(
        Id: "edge", Name: "Microsoft Edge",
        DisplayNamePrefixes: ["Microsoft Edge"],
        StartupNamePrefixes: ["MicrosoftEdgeAutoLaunch_"],
        Advice: "Send Microsoft only required diagnostic data from Edge (\"Edge: required data only\" below). Startup boost and background running are on General › Core. Edge and its updates are never removed.",
        PolicyTweak: "app.edge-optimise");

    public static KnownApp Obs { get; } = new(
        Id: "obs", Name: "OBS Studio",
        DisplayNamePrefixes: ["OBS Studio"],
        StartupNamePrefixes: [],
        Advice: "Nothing to optimise: OBS Studio doesn't start with Windows, and it only uploads a crash log if you tick the box after a crash.");

    public static KnownApp Spotify { get; } = new(
        Id: "spotify", Name: "Spotify",
        DisplayNamePrefixes: ["Spotify"],
        StartupNamePrefixes: ["Spotify"],
        Advice: "Spotify starts with Windows. Turning that off here works even though Spotify re-adds its startup entry while its own setting is on.");

    public static KnownApp Steam { get; } = new(
        Id: "steam", Name: "Steam",
        DisplayNamePrefixes: ["Steam"],
        StartupNamePrefixes: ["Steam"],
        Advice: "Steam starts with Windows. With it off, Steam updates itself and your games when you open it. Steam Client Service is left alone (games and anti-cheat need it).");

    public static KnownApp Streamlabs { get; } = new(
        Id: "streamlabs", Name: "Streamlabs Desktop",
        DisplayNamePrefixes: ["Streamlabs Desktop", "Streamlabs OBS"],
        StartupNamePrefixes: [],
        Advice: "Nothing to change safely: Streamlabs doesn't start with Windows, and its crash reporting has no off switch.");

    /// <summary>
    /// Order here is the order callers list apps in.
    /// </summary>
    public static IReadOnlyList<KnownApp> All { get; } =
    [
        AdobeCreativeCloud, Brave, Discord, Firefox, Chrome, Edge, Obs, Spotify, Steam, Streamlabs,
    ];

    /// <summary>
    /// Display names of every installed program, read from the uninstall keys.
    /// A key that can't be opened is skipped, not fatal: one
    /// unreadable key can't hide every other app.
    /// </summary>
    public static IReadOnlyList<string> InstalledDisplayNames(IRegistryReader registry)
    {
        // Duplicates are kept: the same name listed under two keys appears twice.
        return [.. InstalledPrograms(registry).Select(p => p.DisplayName)];
    }

    /// <summary>
    /// The best icon file for an app, from the first installed program whose
    /// name starts with one of its prefixes. Null when nothing of it is
    /// installed or none of its programs has an icon we can show.
    /// </summary>
    public static string? IconFor(KnownApp app, IReadOnlyList<InstalledProgram> programs)
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(programs);
        // Programs are tried in list order, so the first key scanned wins; a matching program
        // without a usable icon is passed over for the next one.
        return programs
            .Where(p => app.DisplayNamePrefixes.Any(prefix =>
                p.DisplayName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            .Select(p => ProgramPaths.FromDisplayIcon(p.DisplayIcon))
            .FirstOrDefault(icon => icon is not null);
    }

    public static IReadOnlyList<InstalledProgram> InstalledPrograms(IRegistryReader registry)
    {
        ArgumentNullException.ThrowIfNull(registry);
        var result = new List<InstalledProgram>();
        foreach (var root in UninstallKeys)
        {
            IReadOnlyList<string> keys;
            // Only InvalidOperationException skips a root; any other exception from the reader
            // propagates and ends the whole scan.
            try { keys = registry.GetSubKeyNames(root); }
            catch (InvalidOperationException) { continue; }

            foreach (var key in keys)
            {
                // Entries without a string DisplayName, such as updates and components, are
                // skipped, so they never count as installed.
                if (registry.Read(root.Child(key), "DisplayName").Value is not RegistryValue.Str name) continue;
                if (string.IsNullOrEmpty(name.Value)) continue;

                // An expandable string is kept as stored, environment variables unexpanded.
                var icon = registry.Read(root.Child(key), "DisplayIcon").Value switch
                {
                    RegistryValue.Str s => s.Value,
                    RegistryValue.ExpandStr x => x.Value,
                    _ => null,
                };
                result.Add(new(name.Value, icon));
            }
        }
        return result;
    }

    /// <summary>Installed check against apps Windows lists in uninstall keys.</summary>
    public static bool IsInstalled(KnownApp app, IReadOnlyList<string> displayNames)
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(displayNames);
        // An empty name list, or an app with no display prefixes, gives false.
        return displayNames.Any(n => app.DisplayNamePrefixes.Any(p =>
            n.StartsWith(p, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Convenience: install check straight from a registry reader, for
    /// callers that don't already hold the display-name list.
    /// </summary>
    public static bool IsInstalled(KnownApp app, IRegistryReader registry)
        => IsInstalled(app, InstalledDisplayNames(registry));
}
