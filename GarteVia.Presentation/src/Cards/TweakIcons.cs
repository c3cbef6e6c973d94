/*
 * Maps a tweak to the name of the icon its card shows. A lookup first tries a per-tweak table
 * keyed by the tweak's id string. Only when the id is absent does it fall back to a name chosen by
 * the tweak's tab, and tabs without their own arm end at a general default. A separate switch
 * gives benefits their own icon names, apart from the per-tweak table. The only state is the
 * private static table, which is built once and only read afterwards, so the order of calls does
 * not matter.
 */
using GarteVia.Core.Tweaks;

namespace GarteVia.Presentation.Cards;

/// <summary>
/// The icon each card wears. Every tweak keeps its own hand-picked one; the tab
/// is only the fallback for a tweak that has not been given one.
/// </summary>
public static class TweakIcons
{
    /// <summary>A tweak with no measured frame-rate gain gets this one.</summary>
    public const string NoMeasuredGain = "flask-conical";

    /// <summary>
    /// Keyed by the id's string value with an ordinal comparer, so a match needs the exact
    /// characters and case: "fps.hags-on" matches, but "FPS.hags-on" falls through to the tab icon.
    /// Values may repeat freely, and several ids share "gauge" or "gamepad-2"; only keys must be
    /// distinct. Because the initialiser uses the indexer, a repeated key would quietly keep its
    /// last value instead of throwing. A tweak with no entry here still gets an icon, just its
    /// tab's, and HasOwnIcon reports false for it.
    /// </summary>
    private static readonly Dictionary<string, string> ById = new(StringComparer.Ordinal)
    {
        ["fps.ultimate-performance"] = "zap",
        ["fps.usb-selective-suspend-off"] = "usb",
        ["fps.pcie-aspm-off"] = "battery-charging",
        ["fps.game-mode-on"] = "gamepad-2",
        ["fps.game-dvr-off"] = "circle-dot",
        ["fps.hags-on"] = "circuit-board",
        ["fps.games-scheduling-priority"] = "gauge",
        ["fps.visual-effects-performance"] = "sparkles",
        ["fps.transparency-off"] = "blend",
        ["fps.background-apps-off"] = "list",
        ["fps.power-throttling-off"] = "gauge",
        ["fps.win32-priority-separation"] = "arrow-up-down",
        ["fps.core-parking-off"] = "server",

        ["input.mouse-acceleration-off"] = "mouse-pointer-click",
        ["input.keyboard-repeat-fastest"] = "keyboard",
        ["input.accessibility-shortcuts-off"] = "keyboard",
        ["input.usb-hid-power-saving-off"] = "mouse",
        ["input.global-timer-requests"] = "timer",

        ["net.adapter-power-saving-off"] = "unplug",
        ["net.energy-efficient-ethernet-off"] = "leaf",
        ["net.interrupt-moderation-off"] = "arrow-left-right",
        ["net.wifi-roaming-lowest"] = "wifi",
        ["net.wifi-power-saving-off"] = "wifi",
        ["net.wifi-mimo-power-save-off"] = "radar",
        ["net.wifi-uapsd-off"] = "signal",
        ["net.throttling-index"] = "gauge",
        ["net.nagle-off"] = "repeat",

        ["inet.delivery-optimization-off"] = "cloud-download",
        ["inet.dns"] = "globe",

        ["gen.recall-click-to-do-off"] = "rotate-ccw-clock",
        ["gen.startup-delay-off"] = "timer-off",
        ["gen.thumbnail-cache-autoclean-off"] = "images",
        ["gen.auto-end-tasks"] = "power",
        ["gen.web-search-off"] = "search",
        ["gen.paint-ai-off"] = "paintbrush",
        ["gen.edge-background-off"] = "app-window",
        ["gen.printing-services-off"] = "printer",
        ["gen.reserved-storage-off"] = "database",
        ["gen.search-indexing-off"] = "file-search",
        ["gen.bluetooth-services-off"] = "bluetooth",
        ["gen.copilot-off"] = "bot",
        ["gen.xbox-services-off"] = "gamepad",
        ["gen.driver-updates-off"] = "refresh-cw",
        ["gen.storage-sense-off"] = "brush-cleaning",
        ["gen.windows-update-pause"] = "circle-pause",
        ["gen.hibernation-off"] = "moon",
        ["gen.hybrid-sleep-off"] = "moon-star",
        ["gen.sleep-timeout-off"] = "alarm-clock",
        ["gen.sleep-off-completely"] = "monitor",
        ["gen.energy-estimation-off"] = "gauge",
        ["gen.usb-hub-power-saving-off"] = "plug",
        ["gen.audio-power-saving-off"] = "volume-2",
        ["gen.ceip-off"] = "users",
        ["gen.inking-typing-personalisation-off"] = "pen-line",
        ["gen.online-speech-recognition-off"] = "mic",
        ["gen.scheduled-tasks-off"] = "calendar-clock",
        ["gen.ads-suggestions-off"] = "megaphone",
        ["gen.tailored-experiences-off"] = "message-square-more",
        ["gen.advertising-id-off"] = "contact",
        ["gen.diagnostic-data-required"] = "chart-column",
        ["gen.feedback-prompts-off"] = "messages-square",
        ["gen.error-reporting-off"] = "circle-x",
        ["gen.activity-history-off"] = "rotate-ccw-clock",
        ["gen.remote-assistance-off"] = "screen-share",
        ["gen.diagtrack-off"] = "shield-x",
        ["gen.notifications-off"] = "bell-off",
        ["gen.animations-off"] = "film",
        ["gen.experimental-features-off"] = "flask-conical",
        ["gen.first-sign-in-animation-off"] = "circle-user",

        ["gen.show-file-extensions"] = "file-text",
        ["gen.show-hidden-files"] = "eye",
        ["gen.explorer-opens-this-pc"] = "folder-open",
        ["gen.classic-context-menu"] = "list",
        ["gen.show-all-tray-icons"] = "list-checks",
        ["gen.control-panel-desktop-icon"] = "settings",
        ["gen.widgets-off"] = "cloud-sun",
        ["gen.tips-off"] = "lightbulb",
        ["gen.suggested-app-installs-off"] = "blocks",
        ["gen.device-metadata-off"] = "plug-zap",
        ["gen.full-quality-wallpaper"] = "image",
        ["gen.wallpaper"] = "images",
        ["gen.taskbar-end-task"] = "circle-x",
        ["gen.controller-game-bar-button-off"] = "gamepad-2",

        ["app.brave-optimise"] = "globe",
        ["app.firefox-optimise"] = "globe",
        ["app.chrome-optimise"] = "globe",
        ["app.edge-optimise"] = "globe",

        ["gen.combos-desktop-plan"] = "monitor",
        ["gen.combos-laptop-plan"] = "laptop",
        ["high.nvidia-profile-preset"] = "sliders-horizontal",
        ["fps.fortnite-potato-graphics"] = "paintbrush",
        ["fps.game-potato-graphics"] = "paintbrush",
        ["hw.nvidia-hd-audio-off"] = "volume-x",
        ["hw.nvidia-crash-reports-off"] = "file-x",
        ["high.gpu-force-p0"] = "gauge",
        ["hw.usb3-link-power-off"] = "link",
        ["hw.storage-power-saving-off"] = "database",
        ["high.nvidia-hdcp-off"] = "shield-off",
        ["high.nvidia-ecc-off"] = "memory-stick",
        ["fps.windowed-game-optimisations-on"] = "app-window",
        ["fps.variable-refresh-rate-on"] = "activity",
        ["hw.nvidia-highest-refresh-rate"] = "monitor",
        ["hw.sata-link-power-off"] = "cable",
        ["hw.disk-idle-off"] = "hard-drive",
        ["hw.ntfs-last-access-off"] = "file-clock",
        ["high.disk-write-cache-flush-off"] = "database-zap",
        ["input.usb-controller-power-off"] = "gamepad",
        ["high.gpu-msi-mode"] = "arrow-left-right",
        ["input.timer-hold-at-startup"] = "timer",
        ["net.rss-on"] = "git-fork",
        ["net.background-downloads-limit"] = "download",
        ["net.icmp-redirects-off"] = "signpost",
        ["net.network-discovery-off"] = "eye-off",
        ["net.game-qos-priority"] = "star",
        ["net.adapter-tuner"] = "sliders-horizontal",

        ["gen.services-basic"] = "cog",
        ["game.fortnite-settings"] = "gamepad-2",
        ["game.siege-settings"] = "gamepad-2",
        ["game.cs2-video-settings"] = "gamepad-2",
        ["game.cs2-fps-max"] = "gauge",
        ["fps.nvidia-max-frame-rate"] = "gauge",
        ["fps.nvidia-vsync-off"] = "monitor",
        ["app.start-with-windows"] = "power",
        ["app.startup-apps"] = "list",

        ["fix.audio-microphone"] = "mic",
        ["fix.bluetooth"] = "bluetooth",
        ["fix.printing"] = "printer",
        ["fix.internet-speed"] = "globe",
        ["fix.auto-game-mode"] = "gamepad-2",
        ["fix.dns-automatic"] = "globe",
        ["fix.fortnite-nvidia-defaults"] = "rotate-ccw",
        ["fix.camera"] = "video",
        ["fix.xbox-services"] = "gamepad-2",
        ["fix.windows-update"] = "refresh-cw",
        ["fix.wifi"] = "wifi",
        ["fix.microsoft-store"] = "store",
        ["fix.snipping-tool"] = "image",

        ["gen.sysmain-off"] = "rocket",
        ["gen.prefetch-off"] = "hard-drive-download",
        ["gen.page-combining-off"] = "memory-stick",
        ["gen.svchost-grouped"] = "server",
        ["gen.memory-diagnostics-off"] = "memory-stick",
        ["fps.vsync-idle-pause-off"] = "monitor",
        ["hw.nvidia-interrupts-one-pass"] = "zap",
        ["fps.graphics-hang-timeout-longer"] = "timer",
        ["net.prefer-ipv4"] = "router",
        ["hw.com-lpt-ports-off"] = "cable",
        ["gen.gs-wavetable-off"] = "volume-2",
        ["gen.rdp-bus-off"] = "monitor",
        ["gen.nvidia-app-popups-off"] = "bell-off",
        ["gen.nvidia-virtual-audio-off"] = "volume-x",
        ["gen.alt-tab-windows-only"] = "app-window",
        ["gen.snap-layouts-popup-off"] = "layout-grid",
        ["input.pointer-speed-default"] = "mouse",
        ["gen.compatibility-data-off"] = "eye-off",
        ["net.source-routing-off"] = "network",
        ["gen.smb1-off"] = "shield-check"
    };

    /// <summary>Whether this tweak has its own icon rather than the one it falls back to.</summary>
    public static bool HasOwnIcon(ITweak tweak)
    {
        // Fails fast with ArgumentNullException for a null tweak, instead of a
        // NullReferenceException when its id is read.
        ArgumentNullException.ThrowIfNull(tweak);

        // True only for ids present as keys in the table, so a tweak whose card shows its tab
        // icon, including the experimental tab's NoMeasuredGain, returns false. A tweak with an
        // entry such as "gen.experimental-features-off" returns true even though its icon equals
        // that constant, so callers cannot tell the two cases apart by icon name alone.
        return ById.ContainsKey(tweak.Id.Value);
    }

    /// <summary>The icon for one tweak, falling back to its tab.</summary>
    public static string For(ITweak tweak)
    {
        // Same null guard as HasOwnIcon; without it, reading the id below would throw a less clear
        // exception.
        ArgumentNullException.ThrowIfNull(tweak);

        // A single TryGetValue both checks and fetches. On a miss, the call goes to the tab
        // overload, which always returns a name because its switch has a default arm, so this
        // never returns null. Example: an id not in the table on the HardwareCpu tab yields "cpu",
        // while "fps.hags-on" yields "circuit-board" whatever its tab.
        return ById.TryGetValue(tweak.Id.Value, out var icon) ? icon : For(tweak.Tab);
    }

    /// <summary>
    /// Gives each named benefit its own icon. Any other value, such as a benefit added later
    /// without an arm or an undefined cast number, lands on "info". The per-tweak lookup never
    /// reaches this overload, so benefit icons and card icons are chosen independently.
    /// </summary>
    public static string For(TweakBenefit benefit) => benefit switch
    {
        TweakBenefit.LessTracking => "eye-off",
        TweakBenefit.CleanerWindows => "sparkles",
        TweakBenefit.FewerBackgroundApps => "app-window",
        TweakBenefit.MoreDiskSpace => "hard-drive",
        TweakBenefit.KeepsYourSettings => "settings-2",
        TweakBenefit.SleepAndWakeControl => "moon",
        TweakBenefit.Security => "shield",
        TweakBenefit.FixesDeviceDropOuts => "unplug",
        _ => "info"
    };

    /// <summary>
    /// The fallback for tweaks without their own icon. AdvancedExperimental reuses NoMeasuredGain,
    /// so the constant and this arm stay in step. A tab with no arm, or an out-of-range value, gets
    /// "wrench", so the result is never null. Tab names may coincide with table entries; for
    /// example, GeneralCore and several tweaks both use "gauge".
    /// </summary>
    public static string For(TweakTab tab) => tab switch
    {
        TweakTab.GeneralCore => "gauge",
        TweakTab.GeneralPower => "battery-charging",
        TweakTab.GeneralPrivacy => "shield",
        TweakTab.GeneralQualityOfLife => "sparkles",
        TweakTab.GeneralApps => "layout-grid",
        TweakTab.GeneralPowerPlan => "plug-zap",
        TweakTab.HardwareGpu => "gpu",
        TweakTab.HardwarePotato => "paintbrush",
        TweakTab.HardwareCpu => "cpu",
        TweakTab.HardwareRam => "memory-stick",
        TweakTab.HardwarePeripherals => "mouse",
        TweakTab.HardwareStorage => "hard-drive",
        TweakTab.AdvancedSecurity => "shield-alert",
        TweakTab.AdvancedMsi => "circuit-board",
        TweakTab.AdvancedTimer => "timer",
        TweakTab.AdvancedExperimental => NoMeasuredGain,
        TweakTab.NetworkTweaks => "wifi",
        TweakTab.NetworkAdapter => "ethernet-port",
        TweakTab.DebloatServices => "cog",
        _ => "wrench"
    };
}
