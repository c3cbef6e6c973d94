/*
 * Maps tweak ids, app features, non-tweak actions and tweak profiles to the plan tier (Free, Plus
 * or Premium) that unlocks them, and holds the text for the plans page. Tweak tiers come from
 * three hand-kept id arrays. These are merged once, when the type initialises, into one
 * ordinal-keyed dictionary that rejects an id listed twice. Feature tiers come from the Features
 * list, found by exact match, and action tiers come from a second dictionary that falls back to
 * Plus. Profile tiers reuse the Timer Tools and Profiles feature rows, so editing those rows moves
 * the profiles too. Includes and the constant strings are display text only and are never checked
 * against the arrays.
 */
using GarteVia.Core.Ai;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Licensing;

/// <summary>
/// One row of the plans table: the feature, the lowest tier that unlocks it, its display name and a
/// plain-text hint of where it sits in the app; nothing in this class parses Name or Where.
/// </summary>
public sealed record PlanFeatureInfo(PlanFeature Feature, TweakTier Tier, string Name, string Where);

public static class Plans
{
    public const string Honesty = "Results vary. No guaranteed FPS or ping gains.";

    public const string Terms = "A licence is for one person, on their own PCs, for the life of the major version you buy (every update of it). 14-day money-back guarantee, on top of your rights under the Australian Consumer Law. Full terms: EULA.txt.";

    /// <summary>
    /// The promise made in this text is kept by the tier data below: Undo, backups, fixes, tests
    /// and the other named screens have Free rows in Features, and every fix.* id is in FreeTweaks.
    /// </summary>
    public const string AlwaysFree =
        "Free in every plan, even if a licence stops working: Undo and Undo everything, backups and restore points, every Fix, Smart System Detection, the read-only tests, Resources, the BIOS guide, Support and Settings. " +
        "A tweak you applied stays applied until you undo it. The one exception is a key with an end date (a giveaway or reward): when it ends, you can buy the plan to keep its tweaks, or they're undone.";

    /// <summary>
    /// Merges the three id arrays into one id-to-tier map. The comparer is ordinal, so ids that
    /// differ only by case are separate keys: "Gen.wallpaper" would not collide with
    /// "gen.wallpaper" and would itself have no tier.
    /// </summary>
    static Dictionary<string, TweakTier> Build()
    {
        Dictionary<string, TweakTier> map = new(StringComparer.Ordinal);
        foreach ((string[] Ids, TweakTier Tier) in new (string[] Ids, TweakTier Tier)[] { (FreeTweaks, TweakTier.Free), (PlusTweaks, TweakTier.Plus), (PremiumTweaks, TweakTier.Premium) })
        {
            foreach (string id in Ids)
            {
                // TryAdd fails on the second sighting of an id, whether it is in two arrays or
                // twice in the same one. The throw happens during static initialisation, so the
                // first use of Plans fails with a TypeInitializationException instead of quietly
                // keeping whichever tier came first.
                if (!map.TryAdd(id, Tier)) throw new InvalidOperationException($"{id} is listed in two plans.");
            }
        }

        return map;
    }

    // Tweak tiers by id. A tweak not listed has no tier.
    public static IReadOnlyDictionary<string, TweakTier> Tweaks => TweakTiersById;

    /// <summary>
    /// Looks up id.Value with an ordinal match. An id missing from all three arrays yields null,
    /// not Free, so each caller decides what an untiered tweak means. For example, "gen.wallpaper"
    /// gives Plus and "high.gpu-msi-mode" gives Premium.
    /// </summary>
    public static TweakTier? TierOf(TweakId id) => TweakTiersById.TryGetValue(id.Value, out TweakTier tier) ? tier : null;

    /// <summary>
    /// Exposes the Free array itself through a read-only view, in array order: the 14 user-facing
    /// tweaks first, then the fix.* ids, then app.start-with-windows.
    /// </summary>
    public static IReadOnlyList<string> FreeTweakIds => FreeTweaks;

    // Screens and features, each naming its plan and where it lives.
    public static IReadOnlyList<PlanFeatureInfo> Features { get; } =
    [
        new(PlanFeature.QuickOptimise, TweakTier.Free, "Quick Optimise", "Home (uses only the tweaks your plan has)"),
        new(PlanFeature.SmartDetection, TweakTier.Free, "Smart System Detection", "Profile menu"),
        new(PlanFeature.Backups, TweakTier.Free, "Backups, restore points, Undo and Undo everything", "Backups & Fixes, every card, --revert-all"),
        new(PlanFeature.Fixes, TweakTier.Free, "Every Fix", "Backups & Fixes › Fixes"),
        new(PlanFeature.Resources, TweakTier.Free, "Resources (shortcuts, official downloads, guides)", "Resources"),
        new(PlanFeature.BiosGuide, TweakTier.Free, "BIOS guide", "BIOS"),
        new(PlanFeature.Support, TweakTier.Free, "Support", "Support"),
        new(PlanFeature.Settings, TweakTier.Free, "Settings", "Profile menu"),
        new(PlanFeature.Tests, TweakTier.Free, "Read-only tests: ping, DNS speed, bufferbloat, Timer Precision Test, Measure sleep, the MSI Mode list", "Home, Network › Tests and Bufferbloat, Advanced"),
        new(PlanFeature.StartupViewer, TweakTier.Free, "Startup apps viewer", "Debloat › Autoruns"),
        new(PlanFeature.CleanerWindowsTemp, TweakTier.Free, "System Cleaner: Windows temporary files", "Debloat › System Cleaner"),
        new(PlanFeature.AskAi, TweakTier.Free, $"Ask Combo AI ({AiLimits.PerDayText(1)} in Free, {3} in Plus, {6} in Premium)", "Ask Combo AI"),
        new(PlanFeature.Crosshair, TweakTier.Free, "Combo Crosshair: make, edit and save your own, 4 ready-made ones, a crosshair for each game, the show/hide key and monitor", "Combo Crosshair"),
        new(PlanFeature.Profiles, TweakTier.Plus, "Profiles and saved profiles", "Home › Profiles"),
        new(PlanFeature.SystemCleaner, TweakTier.Plus, "The full System Cleaner", "Debloat › System Cleaner"),
        new(PlanFeature.ServicesBasic, TweakTier.Plus, "Services: Basic preset", "Debloat › Services"),
        new(PlanFeature.Uninstall, TweakTier.Plus, "Uninstall Windows apps", "Debloat › Uninstall"),
        new(PlanFeature.Autoruns, TweakTier.Plus, "Turning startup apps and autoruns off", "Debloat › Autoruns, General › Apps"),
        new(PlanFeature.NetworkRepair, TweakTier.Plus, "Network Repair", "Backups & Fixes › Fixes"),
        new(PlanFeature.FpsLimiter, TweakTier.Plus, "FPS Limiter", "FPS Limiter"),
        new(PlanFeature.GameSettings, TweakTier.Plus, "Game Settings (Fortnite, CS2)", "Game Settings"),
        new(PlanFeature.DriveOptimise, TweakTier.Plus, "TRIM & Defragment", "Hardware › Storage"),
        new(PlanFeature.CrosshairPlus, TweakTier.Plus, "Combo Crosshair's advanced layers, PNG image layers, folders, 4 more ready-made crosshairs and When you aim", "Combo Crosshair"),
        new(PlanFeature.GameBoost, TweakTier.Premium, "Game Boost and Start automatically", "Game Boost"),
        new(PlanFeature.TimerTools, TweakTier.Premium, "Timer Resolution mode, the timer hold and the tray hold", "Advanced › Timer Resolution"),
        new(PlanFeature.NetworkPriority, TweakTier.Premium, "Network Priority", "Network › Network Priority"),
        new(PlanFeature.AdapterTuner, TweakTier.Premium, "Adapter Tuner presets and Advanced view", "Network › Adapter Tuner"),
        new(PlanFeature.UsbPresets, TweakTier.Premium, "USB presets", "Hardware › Peripherals › Advanced"),
        new(PlanFeature.ServicesCustom, TweakTier.Premium, "Services: Custom preset", "Debloat › Services"),
        new(PlanFeature.NvidiaProfiles, TweakTier.Premium, "NVIDIA profile presets", "Hardware › GPU"),
        new(PlanFeature.ExtremeTweaks, TweakTier.Premium, "Extreme tweaks", "Settings › Show extreme tweaks"),
    ];

    /// <summary>
    /// Single scans Features from the start and throws InvalidOperationException if the feature has
    /// no row or more than one. Every PlanFeature value passed here, or to TierOf below, therefore
    /// needs exactly one row in Features.
    /// </summary>
    public static PlanFeatureInfo Info(PlanFeature feature) => Features.Single(f => f.Feature == feature);
    /// <summary>
    /// TierOfProfile relies on this. "quick-optimise" and null give Free. "lowest-input-delay" and
    /// "set-timer-resolution" take the TimerTools row's tier, which is Premium. Any other profile
    /// id takes the Profiles row's tier, which is Plus. The string cases match exactly and are
    /// case-sensitive, so "Quick-Optimise" lands in the Plus branch.
    /// </summary>
    public static TweakTier TierOf(PlanFeature feature) => Info(feature).Tier;

    // Action tiers: the System Cleaner's buckets and the other non-hardware actions that aren't tweaks.
    // Any action not listed is Plus.
    public static IReadOnlyDictionary<string, TweakTier> Actions => ActionTiers;
    /// <summary>
    /// Unlisted ids fall back to Plus rather than null as with tweaks. "clean.windows-temp" gives
    /// Free, "clean.shader-cache" gives Plus from its own entry, and an id with no entry such as
    /// "action.anything" also gives Plus. A null actionId makes the dictionary lookup throw
    /// ArgumentNullException.
    /// </summary>
    public static TweakTier TierOfAction(string actionId) => ActionTiers.TryGetValue(actionId, out TweakTier tier) ? tier : TweakTier.Plus;

    // Tweak profiles: the one every plan keeps, then the timer ones, then the rest.
    public static TweakTier TierOfProfile(string profileId) => profileId switch
    {
        "quick-optimise" or null => TweakTier.Free,
        "lowest-input-delay" or "set-timer-resolution" => TierOf(PlanFeature.TimerTools),
        _ => TierOf(PlanFeature.Profiles),
    };

    // Support reply time, named on the plans page. Only Premium's is promised.
    public static string SupportLevel(TweakTier tier) => tier == TweakTier.Premium ? "Email (answered first)" : "Email";

    /// <summary>
    /// The Free and Plus arms match exactly, and the discard arm covers Premium and any other
    /// TweakTier value. The lines are fixed text: the "14 tweaks" in Free matches the first 14 ids
    /// of FreeTweaks only by hand, so adding or moving a Free tweak means updating that count. The
    /// AI quota lines come from AiLimits.PerDayText with 1, 3 and 6.
    /// </summary>
    public static IReadOnlyList<string> Includes(TweakTier tier) => tier switch
    {
        TweakTier.Free =>
        [
            "14 tweaks: Game Mode, Game DVR off, visual effects, transparency, background apps, mouse acceleration, file extensions, widgets, tips, ads, hibernation, the Ultimate Performance plan, and potato graphics in Fortnite and in other games (NVIDIA)",
            "Quick Optimise with those tweaks",
            "Smart System Detection, every Fix, backups, restore points and Undo everything",
            "Ping, DNS and bufferbloat tests, the Timer Precision Test and the MSI Mode list",
            "System Cleaner: Windows temporary files",
            $"Ask Combo AI: {AiLimits.PerDayText(1)}",
            "Resources, the BIOS guide, Support and Settings",
            "Combo Crosshair: make and save your own, 4 ready-made ones and a crosshair for each game",
        ],
        TweakTier.Plus =>
        [
            "Everything in Free",
            "Every other General tweak: Core, Power, Privacy, Quality of life, Apps, Pause Windows Update and the wallpapers",
            "Combo's Desktop and Laptop power plans",
            "Debloat: the full System Cleaner, the Services Basic preset, Uninstall and Autoruns",
            "Network › Tweaks, the DNS picker and Network Repair",
            "FPS Limiter, Game Settings (Fortnite and CS2), Profiles and saved profiles",
            "Combo Crosshair's advanced layers, PNG image layers, folders, 4 more ready-made crosshairs and When you aim",
            "The other Hardware tweaks: processor, graphics card and peripherals",
            $"Ask Combo AI: {AiLimits.PerDayText(3)}",
        ],
        _ =>
        [
            "Everything in Plus",
            "Game Boost with Start automatically",
            "Timer Resolution mode, the timer hold, global timer requests and the tray hold",
            "Active Window CPU Priority and Core parking off",
            "NVIDIA profile presets, GPU at full speed (P0), HDCP off, NVIDIA HD Audio off, windowed game optimisations, GPU MSI mode and ECC off",
            "Network Priority and the Adapter Tuner",
            "USB presets and every storage tweak",
            "The Services Custom preset and Extreme tweaks",
            $"Ask Combo AI: {AiLimits.PerDayText(6)}",
            "Email support (answered first)",
        ],
    };

    /// <summary>
    /// Ids unlocked in every plan. The fix ids sit here so that every Fix stays Free, as AlwaysFree
    /// promises. Moving an id to another array changes its tier for TierOf and Tweaks without any
    /// change to Features or Includes.
    /// </summary>
    static readonly string[] FreeTweaks =
    [
        "fps.game-mode-on", "fps.game-dvr-off", "fps.visual-effects-performance", "fps.transparency-off",
        "fps.background-apps-off", "input.mouse-acceleration-off", "gen.show-file-extensions", "gen.widgets-off",
        "gen.tips-off", "gen.ads-suggestions-off", "gen.hibernation-off", "fps.ultimate-performance",
        "fps.fortnite-potato-graphics", "fps.game-potato-graphics",
        "fix.audio-microphone", "fix.auto-game-mode", "fix.bluetooth", "fix.dns-automatic", "fix.fortnite-nvidia-defaults",
        "fix.internet-speed", "fix.printing", "fix.camera", "fix.xbox-services", "fix.windows-update", "fix.wifi",
        "fix.microsoft-store", "fix.snipping-tool", "app.start-with-windows",
    ];

    /// <summary>
    /// The section comments only group ids for readers. Lookup depends solely on which array an id
    /// is in, so placement within this array has no effect.
    /// </summary>
    static readonly string[] PlusTweaks =
    [
        // General
        "fps.games-scheduling-priority", "gen.auto-end-tasks", "gen.bluetooth-services-off", "gen.copilot-off",
        "gen.driver-updates-off", "gen.edge-background-off", "gen.paint-ai-off", "gen.printing-services-off",
        "gen.recall-click-to-do-off", "gen.reserved-storage-off", "gen.search-indexing-off", "gen.startup-delay-off",
        "gen.storage-sense-off", "gen.thumbnail-cache-autoclean-off", "gen.web-search-off", "gen.windows-update-pause",
        "gen.xbox-services-off",
        // Power
        "gen.audio-power-saving-off", "gen.energy-estimation-off", "gen.hybrid-sleep-off", "gen.sleep-off-completely",
        "gen.sleep-timeout-off", "gen.usb-hub-power-saving-off", "fps.pcie-aspm-off", "gen.combos-desktop-plan",
        "gen.combos-laptop-plan",
        // Privacy
        "gen.activity-history-off", "gen.advertising-id-off", "gen.ceip-off", "gen.diagnostic-data-required",
        "gen.diagtrack-off", "gen.error-reporting-off", "gen.feedback-prompts-off", "gen.inking-typing-personalisation-off",
        "gen.online-speech-recognition-off", "gen.remote-assistance-off", "gen.scheduled-tasks-off", "gen.tailored-experiences-off",
        // Quality of life
        "gen.animations-off", "gen.classic-context-menu", "gen.control-panel-desktop-icon", "gen.device-metadata-off",
        "gen.experimental-features-off", "gen.explorer-opens-this-pc", "gen.first-sign-in-animation-off", "gen.full-quality-wallpaper",
        "gen.notifications-off", "gen.show-all-tray-icons", "gen.show-hidden-files", "gen.suggested-app-installs-off", "gen.wallpaper",
        "gen.taskbar-end-task", "gen.controller-game-bar-button-off",
        // Browsers
        "app.brave-optimise", "app.chrome-optimise", "app.edge-optimise", "app.firefox-optimise",
        // Apps
        "app.startup-apps",
        // Services
        "gen.services-basic",
        // Network
        "inet.delivery-optimization-off", "inet.dns", "net.background-downloads-limit", "net.icmp-redirects-off",
        "net.nagle-off", "net.network-discovery-off", "net.rss-on", "net.throttling-index", "net.interrupt-moderation-off",
        // GPU
        "fps.nvidia-max-frame-rate", "fps.nvidia-vsync-off",
        // Games
        "game.cs2-fps-max", "game.fortnite-settings", "game.siege-settings", "game.cs2-video-settings",
        // Advanced
        "fps.power-throttling-off", "fps.hags-on", "hw.nvidia-crash-reports-off", "fps.usb-selective-suspend-off", "hw.usb3-link-power-off",
        "input.keyboard-repeat-fastest", "input.accessibility-shortcuts-off", "gen.smb1-off",
        "gen.nvidia-app-popups-off", "gen.nvidia-virtual-audio-off",
        "gen.alt-tab-windows-only", "gen.snap-layouts-popup-off", "input.pointer-speed-default",
        "gen.compatibility-data-off", "net.source-routing-off", "gen.sysmain-off", "gen.prefetch-off",
        "gen.page-combining-off", "gen.svchost-grouped", "gen.memory-diagnostics-off",
        "fps.vsync-idle-pause-off", "fps.graphics-hang-timeout-longer", "net.prefer-ipv4", "hw.com-lpt-ports-off",
        "gen.gs-wavetable-off", "gen.rdp-bus-off",
    ];

    /// <summary>
    /// Premium-only ids. Many of them are described by the Premium lines in Includes, but that link
    /// is kept by hand and nothing here checks it.
    /// </summary>
    static readonly string[] PremiumTweaks =
    [
        "input.global-timer-requests", "input.timer-hold-at-startup", "fps.win32-priority-separation", "fps.core-parking-off",
        "high.nvidia-profile-preset", "high.gpu-force-p0", "high.nvidia-hdcp-off", "hw.nvidia-hd-audio-off", "fps.windowed-game-optimisations-on",
        "high.gpu-msi-mode", "high.nvidia-ecc-off", "fps.variable-refresh-rate-on", "hw.nvidia-highest-refresh-rate", "net.game-qos-priority", "net.adapter-tuner",
        "net.wifi-power-saving-off", "net.wifi-roaming-lowest", "net.wifi-mimo-power-save-off", "net.wifi-uapsd-off",
        "net.adapter-power-saving-off", "net.energy-efficient-ethernet-off",
        "input.usb-controller-power-off", "input.usb-hid-power-saving-off",
        "hw.storage-power-saving-off", "hw.sata-link-power-off", "hw.disk-idle-off", "hw.ntfs-last-access-off",
        "high.disk-write-cache-flush-off", "hw.nvidia-interrupts-one-pass",
    ];

    /// <summary>
    /// Static field initialisers run in text order, so this line must stay below the three arrays
    /// it reads. If it were declared above them, Build would build its tuple list from null arrays
    /// and the inner foreach would throw during type initialisation.
    /// </summary>
    static readonly Dictionary<string, TweakTier> TweakTiersById = Build();

    /// <summary>
    /// The Plus entries repeat the fallback in TierOfAction, but they make those ids appear when
    /// Actions is enumerated. Removing one keeps its tier at Plus while dropping it from Actions.
    /// Keys match ordinally, so a different-case id misses its entry and falls back to Plus.
    /// </summary>
    static readonly Dictionary<string, TweakTier> ActionTiers = new(StringComparer.Ordinal)
    {
        // Free: Windows' own temporary folder.
        ["clean.windows-temp"] = TweakTier.Free,
        // Plus: the rest of the System Cleaner's buckets.
        ["clean.user-temp"] = TweakTier.Plus,
        ["clean.shader-cache"] = TweakTier.Plus,
        ["clean.browser-cache"] = TweakTier.Plus,
        ["clean.crash-reports"] = TweakTier.Plus,
        ["clean.delivery-optimization"] = TweakTier.Plus,
        ["clean.driver-installers"] = TweakTier.Plus,
        ["clean.thumbnails"] = TweakTier.Plus,
        ["clean.launcher-caches"] = TweakTier.Plus,
        ["clean.prefetch"] = TweakTier.Plus,
        ["clean.windows-update-cache"] = TweakTier.Plus,
        // Plus: Debloat tools and Fixes that clear something.
        ["action.recycle-bin"] = TweakTier.Plus,
        ["action.network-repair"] = TweakTier.Plus,
        ["action.winsock-reset"] = TweakTier.Plus,
        ["action.optimise-drive"] = TweakTier.Plus,
        ["action.remove-apps"] = TweakTier.Plus,
    };
}
