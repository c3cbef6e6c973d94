/*
 * Holds the app's fixed reference data as three static read-only lists: guides, Windows shortcuts
 * and downloads. Each list is built once by its property initializer, and the order of entries is
 * the order the page shows them in. Guides carry a title, a summary, a list of steps and sometimes
 * a closing note. Shortcuts carry an icon name and a FileName, which may be an executable, an .msc
 * console or an ms-settings: URI, plus optional Arguments. Guide and Shortcut look up one entry by
 * its id. Downloads has no lookup, so callers use the whole list.
 */
namespace GarteVia.Core.Resources;

/// <summary>
/// The gaming knowledge base shipped with the app: gaming guides and
/// the Windows shortcut list. This is data the Resources page renders;
/// there is no engine behind it. Ordering here is the reading order.
/// </summary>
public static class ResourceCatalog
{
    /// <summary>The gaming guides, in reading order.</summary>
    public static IReadOnlyList<GuideItem> Guides { get; } =
    [
        new("expo", "Turn on EXPO / XMP (memory speed)", "Most memory runs below its rated speed until you turn on its profile in the BIOS. This is often the biggest free gain for games that depend on the processor.",
            [ "Check Hardware › RAM (or Task Manager › Performance › Memory › Speed) and compare with the speed on the memory's box.",
              "Restart into the BIOS (usually Del or F2 while the PC starts).",
              "Find EXPO (AMD) or XMP (Intel). It's often on the first screen or under Overclocking / Ai Tweaker / Memory.",
              "Pick Profile 1, save and exit (usually F10).",
              "If the PC doesn't start, wait: most boards try three times and then go back to safe settings. Or clear CMOS as your board's manual says." ],
            "Running memory at its rated speed is supported by the memory maker, but it is technically an overclock of the memory controller. A small number of PCs need a lower profile to be stable."),

        new("rebar", "Resizable BAR", "Lets the processor reach all of the graphics card's memory at once. Some games gain a few percent; a few run worse.",
            [ "Update the BIOS and the graphics driver first.",
              "In the BIOS, turn on Above 4G Decoding, then Re-Size BAR Support (names vary by brand).",
              "Windows must be installed in UEFI mode (not legacy/CSM).",
              "Check it worked: NVIDIA Control Panel › System Information › Resizable BAR = Yes, or AMD Software › System." ]),

        new("refresh", "Use your monitor's full refresh rate", "A 144 Hz or 240 Hz monitor often runs at 60 Hz until you change it.",
            [ "Windows Settings › System › Display › Advanced display › Choose a refresh rate: pick the highest.",
              "Use DisplayPort, or an HDMI cable and port that support the rate.",
              "In each game, check the refresh rate setting and turn off V-Sync if you use G-SYNC/FreeSync with a frame cap.",
              "Check with the FPS Limiter page: it shows each monitor's exact refresh rate." ]),

        new("nvcp", "NVIDIA Control Panel basics", "A few settings that matter, and the many that don't.",
            [ "Manage 3D settings › Low Latency Mode: On (or use NVIDIA Reflex in games that have it; Reflex is better).",
              "Power management mode: Prefer maximum performance only if your clocks drop in light games; Normal is fine for most.",
              "G-SYNC: turn it on under Set up G-SYNC, then cap your frame rate a few FPS below the refresh rate (FPS Limiter page).",
              "Leave texture filtering and other quality settings at their defaults: the gains are tiny." ]),

        new("ddu", "Clean graphics driver install with DDU", "When a driver update goes wrong, Display Driver Uninstaller removes every trace so the new driver installs cleanly.",
            [ "Download the new driver (NVIDIA, AMD or Intel's own site: Resources › Downloads) and DDU from wagnardsoft.com first, and keep both on the PC.",
              "Create a restore point (Backups & Fixes › Backups): DDU makes a lot of registry changes.",
              "If BitLocker or Device Encryption is on, have your recovery key ready (account.microsoft.com/devices/recoverykey): Safe Mode may ask for it.",
              "Stop Windows installing its own driver in between: disconnect the internet, or tick DDU's option \"Prevent downloads of drivers from Windows Update\".",
              "Start Windows in Safe Mode (Settings › System › Recovery › Advanced startup › Restart now › Troubleshoot › Advanced options › Startup Settings › Restart › 4).",
              "Run DDU, choose your graphics brand, then \"Clean and restart\". You don't need to uninstall the old driver first.",
              "Install the driver you downloaded, then reconnect the internet.",
              "If you used DDU's option, Windows no longer fetches drivers by itself. To turn that back on: press Win+R, type sysdm.cpl, then Hardware › Device Installation Settings › Yes.",
              "Open Combo's Tweaks: Hardware › GPU shows \"Driver changed — re-apply?\" for the graphics tweaks the new driver removed." ],
            "Only needed when something is wrong or you're switching brands. A normal driver update doesn't need DDU."),
    ];

    /// <summary>The classic Windows shortcuts, in display order.</summary>
    public static IReadOnlyList<ShortcutItem> Shortcuts { get; } =
    [
        new("msconfig", "System Configuration", "Startup options and boot settings (Windows' own tool).", "settings-2", FileName: "msconfig.exe"),
        new("control", "Control Panel", "The classic Control Panel.", "layout-grid", FileName: "control.exe"),
        new("devmgmt", "Device Manager", "Your hardware and its drivers.", "circuit-board", FileName: "devmgmt.msc"),
        new("sysprops", "System Properties", "Advanced system settings: performance, page file, System Protection.", "monitor-cog", FileName: "SystemPropertiesAdvanced.exe"),
        new("taskmgr", "Task Manager", "Running programs, startup apps and performance graphs.", "activity", FileName: "taskmgr.exe"),
        new("diskmgmt", "Disk Management", "Your drives and partitions.", "hard-drive", FileName: "diskmgmt.msc"),
        new("services", "Services", "Windows services and their status.", "server", FileName: "services.msc"),
        new("taskschd", "Task Scheduler", "Tasks Windows and your apps run on a schedule or at sign-in.", "calendar-clock", FileName: "taskschd.msc"),
        new("eventvwr", "Event Viewer", "Windows' logs: errors, crashes and warnings.", "file-text", FileName: "eventvwr.msc"),
        new("windowsupdate", "Windows Update", "Check for updates.", "refresh-cw", FileName: "ms-settings:windowsupdate"),
        new("sound", "Sound", "Playback and recording devices.", "volume-2", FileName: "control.exe", Arguments: "mmsys.cpl"),
        new("display", "Display", "Resolution, refresh rate, scale and HDR.", "monitor", FileName: "ms-settings:display"),
        new("power", "Power Options", "Power plans and their settings.", "plug-zap", FileName: "control.exe", Arguments: "powercfg.cpl"),
        new("network", "Network Connections", "Your network adapters.", "network", FileName: "control.exe", Arguments: "ncpa.cpl"),
        new("sysrestore", "System Restore", "Roll Windows back to an earlier restore point. Nothing changes until you pick one and confirm.", "rotate-ccw", FileName: "rstrui.exe"),
        new("msinfo", "System Information", "Your hardware, drivers and Windows version.", "info", FileName: "msinfo32.exe"),
        new("windefender", "Windows Security", "Virus protection, firewall and device security.", "shield-check", FileName: "ms-settings:windowsdefender"),
        new("recovery", "Reset this PC", "Opens the recovery page. Nothing is reset until you choose an option and confirm.", "undo-2", FileName: "ms-settings:recovery"),
    ];

    /// <summary>The vendor downloads page, in display order.</summary>
    public static IReadOnlyList<DownloadItem> Downloads { get; } =
    [
        new("steam", "Steam", "Valve's game store and launcher.", "Launchers",
            new Uri("https://store.steampowered.com/about/"),
            new Uri("https://cdn.cloudflare.steamstatic.com/client/installer/SteamSetup.exe"),
            "SteamSetup.exe", "Valve Corp.",
            [ "steamstatic.com" ]),
        new("epic", "Epic Games Launcher", "Epic's game store and launcher (Fortnite).", "Launchers",
            new Uri("https://store.epicgames.com/download"),
            new Uri("https://launcher-public-service-prod06.ol.epicgames.com/launcher/api/installer/download/EpicGamesLauncherInstaller.msi"),
            "EpicGamesLauncherInstaller.msi", "Epic Games Inc.",
            [ "epicgames.com" ]),
        new("nvidia", "NVIDIA graphics driver", "Pick your graphics card on NVIDIA's site to get the right driver.", "Drivers", new Uri("https://www.nvidia.com/en-us/drivers/")),
        new("amd", "AMD graphics and chipset drivers", "AMD's driver and support page.", "Drivers", new Uri("https://www.amd.com/en/support/download/drivers.html")),
        new("intel", "Intel drivers", "Intel's Driver & Support Assistant and drivers.", "Drivers", new Uri("https://www.intel.com/content/www/us/en/download-center/home.html")),
        new("ddu", "Display Driver Uninstaller (DDU)", "Removes a graphics driver completely before a clean install. Read the DDU guide first.", "Drivers", new Uri("https://www.wagnardsoft.com/display-driver-uninstaller-ddu-")),

        new("cru", "Custom Resolution Utility (CRU)", "Edit your monitor's resolutions and refresh rates.", "Display", new Uri("https://www.monitortests.com/forum/Thread-Custom-Resolution-Utility-CRU")),

        new("afterburner", "MSI Afterburner", "Graphics card monitoring, fan curves and frame-rate overlay.", "Monitoring", new Uri("https://www.msi.com/Landing/afterburner/graphics-cards")),
        new("ryzenmaster", "AMD Ryzen Master", "AMD's own tool for Ryzen processors.", "Monitoring", new Uri("https://www.amd.com/en/products/software/ryzen-master.html")),
        new("hwinfo", "HWiNFO", "Detailed hardware information and sensors.", "Monitoring", new Uri("https://www.hwinfo.com/download/")),
        new("capframex", "CapFrameX", "Frame-time capture and analysis for benchmarks.", "Monitoring", new Uri("https://www.capframex.com/download")),
        new("cpuz", "CPU-Z", "Processor, memory and motherboard details.", "Monitoring", new Uri("https://www.cpuid.com/softwares/cpu-z.html")),
        new("gpuz", "GPU-Z", "Graphics card details and sensors.", "Monitoring", new Uri("https://www.techpowerup.com/gpuz/")),
        new("crystaldiskinfo", "CrystalDiskInfo", "Drive health (S.M.A.R.T.) and temperature.", "Monitoring", new Uri("https://crystalmark.info/en/software/crystaldiskinfo/")),

        new("occt", "OCCT", "Stability tests for processor, memory and graphics card.", "Testing", new Uri("https://www.ocbase.com/download")),
        new("7zip", "7-Zip", "Opens and makes .zip, .7z and .rar archives.", "Utilities", new Uri("https://www.7-zip.org/download.html")),
        new("latencymon", "LatencyMon", "Checks whether your PC can handle real-time audio and spots drivers that cause latency spikes.", "Monitoring", new Uri("https://www.resplendence.com/latencymon")),

        new("rufus", "Rufus", "Makes a bootable USB drive from a Windows or Linux ISO.", "Utilities", new Uri("https://rufus.ie/")),
        new("notepadpp", "Notepad++", "A better text editor for config and script files.", "Utilities", new Uri("https://notepad-plus-plus.org/downloads/")),
        new("winrar", "WinRAR", "Opens and makes .rar and .zip archives.", "Utilities", new Uri("https://www.win-rar.com/download.html")),
    ];

    /// <summary>
    /// Scans Guides in order with an ordinal, case-sensitive comparison and returns the first
    /// match, or null when none matches. For example, "Expo" returns null, while "expo" returns the
    /// first guide. A null id also returns null rather than throwing, because static string.Equals
    /// compares a null argument safely. Ids are only matched within Guides, so Guide("ddu") returns
    /// the DDU guide, never the download entry that shares that id.
    /// </summary>
    public static GuideItem? Guide(string id) => Guides.FirstOrDefault(g => string.Equals(g.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// Works like Guide but over Shortcuts: an ordinal, case-sensitive scan that returns the first
    /// match or null. It matches on Id, not on FileName. For example, Shortcut("sound") returns the
    /// entry that runs control.exe with mmsys.cpl, while Shortcut("control.exe") returns null.
    /// Several entries share control.exe and differ only in Arguments, so the id is the only thing
    /// that tells them apart.
    /// </summary>
    public static ShortcutItem? Shortcut(string id) => Shortcuts.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.Ordinal));
}
