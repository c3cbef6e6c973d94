/*
 * Holds a fixed catalogue of built-in Windows app packages, each with a display name, a group, an
 * optional Store product id and an optional note, together with a Never set of package names that
 * are refused outright. Find maps a package name to its catalogue entry after checking Never.
 * Removable passes an installed-package list through Find to pick and sort the entries that can be
 * offered. StoreLink builds an ms-windows-store product page URI from a product id or a family
 * name. Both collections are static and built once, and no code here changes them, so every call
 * reads the same data.
 */
using System.Collections.Immutable;

namespace GarteVia.Core.Debloat;

/// <summary>
/// Static initializers run in source order, so Catalogue is built before Never exists. This works
/// because the Catalogue list is plain data and calls nothing; an initializer that called Find
/// during type setup would read a null Never and throw. Outside callers always see both collections
/// set, because static initialization finishes before the first member access returns. Catalogue
/// order matters only inside Find, where the first case-insensitive match wins, so a package name
/// listed twice would leave the later entry unreachable.
/// </summary>
public static class BuiltInApps
{
    /// <summary>
    /// Entries are grouped by how safe they are to remove. A null product id makes the Store link
    /// fall back to the package family name, and the last text is an optional note shown with the
    /// app.
    /// </summary>
    public static IReadOnlyList<BuiltInApp> Catalogue { get; } =
    [
        new("Microsoft.BingNews", "Microsoft News",                BuiltInAppGroup.Sucks, "9WZDNCRFHVFW", null),
        new("Microsoft.BingWeather", "MSN Weather",                BuiltInAppGroup.Sucks, "9WZDNCRFJ3Q2", "The weather in Widgets is separate."),
        new("Microsoft.MicrosoftSolitaireCollection", "Solitaire Collection", BuiltInAppGroup.Sucks, "9WZDNCRFHWD2", null),
        new("Clipchamp.Clipchamp", "Microsoft Clipchamp",          BuiltInAppGroup.Sucks, "9P1J8S7CCWWT", null),
        new("Microsoft.WindowsFeedbackHub", "Feedback Hub",        BuiltInAppGroup.Sucks, "9NBLGGH4R32N", "Windows Insiders need it."),
        new("Microsoft.MicrosoftOfficeHub", "Microsoft 365 Copilot (Office hub)", BuiltInAppGroup.Sucks, "9WZDNCRD29V9",
            "Installed Office apps aren't removed."),
        new("Microsoft.Todos", "Microsoft To Do",                  BuiltInAppGroup.Sucks, "9NBLGGH5R558", null),
        new("Microsoft.People", "People",                          BuiltInAppGroup.Sucks, "9NBLGGH10PG8", null),
        new("Microsoft.WindowsMaps", "Windows Maps",               BuiltInAppGroup.Sucks, "9WZDNCRDTBVB",
            "Microsoft is retiring Maps: it may not be reinstallable later."),
        new("Microsoft.Copilot", "Microsoft Copilot",              BuiltInAppGroup.Sucks, "9NHT9RB2F4HD", null),
        new("Microsoft.PowerAutomateDesktop", "Power Automate",    BuiltInAppGroup.Sucks, null, null),
        new("Microsoft.549981C3F5F10", "Cortana",                  BuiltInAppGroup.Sucks, null,
            "Discontinued: it may not be reinstallable."),
        new("Microsoft.ZuneVideo", "Films & TV",                   BuiltInAppGroup.Sucks, null, null),
        new("MicrosoftTeams", "Microsoft Teams (personal, old)",   BuiltInAppGroup.Sucks, null, null),
        new("Microsoft.Getstarted", "Tips",                        BuiltInAppGroup.Sucks, "9WZDNCRDTBJJ", null),

        new("MSTeams", "Microsoft Teams",                          BuiltInAppGroup.MaybeSucks, null,
            "Keep it if you use Teams for work or school."),
        new("Microsoft.YourPhone", "Phone Link",                   BuiltInAppGroup.MaybeSucks, "9NMPJ99VJBWV", "Connects your phone to the PC."),
        new("Microsoft.OutlookForWindows", "Outlook (new)",        BuiltInAppGroup.MaybeSucks, null,
            "Keep it if you read your mail in it."),
        new("Microsoft.BingSearch", "Bing Search",                 BuiltInAppGroup.MaybeSucks, null,
            "Gives Windows Search its web results."),
        new("Microsoft.MicrosoftStickyNotes", "Sticky Notes",      BuiltInAppGroup.MaybeSucks, "9NBLGGH4QGHW", "Your notes sync through it."),
        new("Microsoft.WindowsAlarms", "Clock",                    BuiltInAppGroup.MaybeSucks, null,
            "Alarms, timers and focus sessions."),
        new("Microsoft.WindowsSoundRecorder", "Sound Recorder",    BuiltInAppGroup.MaybeSucks, null, null),
        new("MicrosoftCorporationII.QuickAssist", "Quick Assist",  BuiltInAppGroup.MaybeSucks, null,
            "Needed when someone helps you remotely."),
        new("MicrosoftCorporationII.MicrosoftFamily", "Microsoft Family Safety", BuiltInAppGroup.MaybeSucks, null,
            "Parental controls."),
        new("Microsoft.Office.OneNote", "OneNote for Windows 10",  BuiltInAppGroup.MaybeSucks, "9WZDNCRFHVJL",
            "Retired; the newer OneNote is separate."),
        new("Microsoft.SkypeApp", "Skype",                         BuiltInAppGroup.MaybeSucks, null, "Retired: it can't be reinstalled."),
        new("microsoft.windowscommunicationsapps", "Mail and Calendar", BuiltInAppGroup.MaybeSucks, null,
            "Retired: it can't be reinstalled."),
        new("Microsoft.MixedReality.Portal", "Mixed Reality Portal", BuiltInAppGroup.MaybeSucks, null,
            "Retired: it can't be reinstalled."),
        new("Microsoft.Microsoft3DViewer", "3D Viewer",            BuiltInAppGroup.MaybeSucks, null,
            "Retired: it can't be reinstalled."),
        new("Microsoft.MSPaint", "Paint 3D",                       BuiltInAppGroup.MaybeSucks, null,
            "Retired: it can't be reinstalled."),

        new("Microsoft.ZuneMusic", "Media Player",                 BuiltInAppGroup.Cool, "9WZDNCRFJ3PT",
            "Your default music and video player."),
        new("Microsoft.Windows.Photos", "Photos",                  BuiltInAppGroup.Cool, "9WZDNCRFJBH4", "Your default picture viewer."),
        new("Microsoft.WindowsCalculator", "Calculator",           BuiltInAppGroup.Cool, "9WZDNCRFHVN5", null),
        new("Microsoft.WindowsNotepad", "Notepad",                 BuiltInAppGroup.Cool, null, null),
        new("Microsoft.WindowsTerminal", "Windows Terminal",       BuiltInAppGroup.Cool, null, "Windows 11's default terminal."),
        new("Microsoft.ScreenSketch", "Snipping Tool",             BuiltInAppGroup.Cool, null, "Win+Shift+S screenshots."),
        new("Microsoft.Paint", "Paint",                            BuiltInAppGroup.Cool, null, null),
        new("Microsoft.WindowsCamera", "Camera",                   BuiltInAppGroup.Cool, null, null),
    ];

    /// <summary>
    /// The Never list wins over the catalogue, so a name in both is never offered or removed.
    /// Matching ignores case, like the catalogue's own lower-case
    /// "microsoft.windowscommunicationsapps" needs.
    /// </summary>
    public static BuiltInApp? Find(string packageName) =>
        Never.Contains(packageName)
            ? null
            : Catalogue.FirstOrDefault(a => string.Equals(a.PackageName, packageName, StringComparison.OrdinalIgnoreCase));

    public static IReadOnlyList<(BuiltInApp App, InstalledPackage Package)> Removable(
        IReadOnlyList<InstalledPackage> installed)
    {
        // An empty list is allowed and gives an empty result; only null throws.
        ArgumentNullException.ThrowIfNull(installed);

        // Packages flagged non-removable, framework or system are dropped before lookup, so the
        // catalogue alone can never make them removable.
        return installed
            .Where(p => !p.NonRemovable && !p.IsFramework && !p.IsSystem)
            .Select(p => (App: Find(p.Name), Package: p))
            .Where(x => x.App is not null)
            .GroupBy(x => x.App!.PackageName, StringComparer.OrdinalIgnoreCase)
            .Select(g => (App: g.First().App!, Package: g.First().Package))
            .OrderBy(x => x.App.Group)
            .ThenBy(x => x.App.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A Store product id is preferred when present; otherwise the link falls back to the package
    /// family name. Both are escaped, so reserved characters survive as query data.
    /// </summary>
    public static Uri StoreLink(string? productId, string packageFamilyName) =>
        string.IsNullOrEmpty(productId)
            ? new Uri("ms-windows-store://pdp/?PFN=" + Uri.EscapeDataString(packageFamilyName))
            : new Uri("ms-windows-store://pdp/?ProductId=" + Uri.EscapeDataString(productId));

    /// <summary>
    /// These packages are refused even when they appear in the catalogue or are installed as
    /// ordinary apps. Lookup ignores case.
    /// </summary>
    public static IReadOnlySet<string> Never { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Microsoft.WindowsStore", "Microsoft.StorePurchaseApp", "Microsoft.DesktopAppInstaller",
        "Microsoft.SecHealthUI",
        "Microsoft.MicrosoftEdge.Stable", "Microsoft.MicrosoftEdge", "Microsoft.Win32WebViewHost",
        "Microsoft.XboxIdentityProvider", "Microsoft.GamingServices", "Microsoft.Xbox.TCUI",
        "Microsoft.XboxSpeechToTextOverlay", "Microsoft.XboxGamingOverlay", "Microsoft.XboxGameOverlay",
        "Microsoft.GamingApp", "Microsoft.XboxApp",
        "Microsoft.WebMediaExtensions", "Microsoft.VP9VideoExtensions", "Microsoft.HEVCVideoExtension",
        "Microsoft.HEVCVideoExtensions", "Microsoft.AV1VideoExtension", "Microsoft.HEIFImageExtension",
        "Microsoft.WebpImageExtension", "Microsoft.RawImageExtension", "Microsoft.MPEG2VideoExtension",
        "Microsoft.GetHelp", "Microsoft.WindowsAppRuntime", "Microsoft.UI.Xaml", "Microsoft.VCLibs",
        "Microsoft.NET.Native.Framework", "Microsoft.NET.Native.Runtime", "Microsoft.Services.Store.Engagement",
        "Microsoft.AAD.BrokerPlugin", "Microsoft.Windows.ShellExperienceHost",
        "Microsoft.Windows.StartMenuExperienceHost", "MicrosoftWindows.Client.CBS",
        "Microsoft.LockApp", "Microsoft.Windows.CloudExperienceHost",
    };
}
