
/*
 * Holds a fixed catalogue of tweaks the app declines to offer. Each tweak is a SkippedTweak built
 * from four things: a display name, a page label, a plain-language reason and an array of source
 * links. The page labels and the links that several entries cite are private compile-time
 * constants, so entries refer to them by name instead of repeating the text. The only public
 * member is the read-only All list, filled once by a collection expression of target-typed
 * constructor calls. Because every label and link is a const, no static field has to be
 * initialised before All is built.
 */
namespace GarteVia.Core.Tweaks;

/// <summary>
/// Settings that popular PC tweak packs set but that GarteVia deliberately doesn't offer, with the
/// reason, the page they belong on and the sources behind it.
/// </summary>
public static class SkippedTweaks
{
    /// <summary>
    /// Page labels shown to the user next to each skipped tweak. They must match the page titles
    /// the app uses elsewhere character for character, including the "›" separator, because the
    /// label is the only thing tying an entry to a page; a typo here quietly puts the entry under a
    /// page that does not exist.
    /// </summary>
    private const string Core = "General › Core";
    /// <summary>
    /// Power is a sub-page of Core, so its label extends the Core label with one more "›" step;
    /// renaming Core means renaming this one too so the two stay nested.
    /// </summary>
    private const string Power = "General › Core › Power";
    /// <summary>
    /// Label for the Privacy section, used by six entries: Help Experience, content delivery, the
    /// two application telemetry and inventory policies, Task Manager history, ETW autologgers and
    /// WMI logging. Those entries' reason texts refer to other cards with phrases such as "on this
    /// page" rather than by label. Renaming the page therefore needs only this constant changed,
    /// and none of the reason strings.
    /// </summary>
    private const string Privacy = "General › Privacy";
    /// <summary>
    /// Qol stands for the "Quality of life" page; the constant name is kept short only so the
    /// entries below fit on one line.
    /// </summary>
    private const string Qol = "General › Quality of life";
    /// <summary>
    /// Label for the GPU tab, the most used label in the list: fourteen entries in its own section
    /// and three more appended after the Debloat section (power-gating keys, PowerMizer, and the
    /// channel watchdog and TDR entry). Grouping All by position would split these seventeen
    /// entries into two runs; grouping by this label keeps them together. Only GPU entries use the
    /// shared NvRm, ClassKeyList and NvlddmkmList links.
    /// </summary>
    private const string Gpu = "Hardware › GPU";
    /// <summary>
    /// Label for the Storage tab: four entries in its section plus the native NVMe driver entry
    /// appended near the end, five in all. A reason text that points at a storage card names that
    /// card in quotes, such as "NVMe SSD power saving off", never by this label. So editing the
    /// label does not touch those reasons.
    /// </summary>
    private const string Storage = "Hardware › Storage";
    /// <summary>
    /// Label for the Peripherals tab, used by three entries (input data queue size, per-device USB
    /// power values, xHCI interrupt moderation), none of them appended at the end. Two entries
    /// under Power also mention "Hardware › Peripherals" inside their reason strings as literal
    /// text, not through this constant. Renaming this page means editing those reason strings by
    /// hand as well, or they will name the old page.
    /// </summary>
    private const string Peripherals = "Hardware › Peripherals";
    /// <summary>
    /// Label for the Network tweaks tab, used by ten consecutive entries from TCP auto-tuning to
    /// the neighbour cache size. The QoS entry's reason points users at "Network › Bufferbloat", a
    /// different page named only in prose. No constant here matches that page, so the QoS entry
    /// still sits under this label and the other page is only mentioned to the user.
    /// </summary>
    private const string Network = "Network › Tweaks";
    /// <summary>
    /// Label for the Debloat services tab, shared by five entries. Whether a service concerns the
    /// preset or Custom mode is written into each entry's display name ("in the preset", "in
    /// Custom"), not into the label. So all five appear on one page, and any split by mode has to
    /// come from the name text.
    /// </summary>
    private const string Debloat = "Debloat › Services";
    /// <summary>
    /// Advanced has no sub-page in its label, unlike the others, so entries using it sit directly
    /// on the Advanced page rather than on one of its tabs.
    /// </summary>
    private const string Advanced = "Advanced";

    // Repeated links, declared once so a correction is a one-line change.
    private const string NvRm = "https://github.com/NVIDIA/open-gpu-kernel-modules/blob/main/src/nvidia/interface/nvrm_registry.h";
    /// <summary>
    /// Shared by several GPU entries below that cite the same findings on the display adapter class
    /// key; changing the link here changes it for every entry that uses it.
    /// </summary>
    private const string ClassKeyList = "https://github.com/djdallmann/GamingPCSetup/blob/master/CONTENT/RESEARCH/FINDINGS/registrykeys_displayadapter_class_4d36e968-e325-11ce-bfc1-08002be10318.txt";
    /// <summary>
    /// Shared by several GPU entries that cite the same list of values the nvlddmkm driver reads;
    /// as with the other shared links, edit it here rather than in the entries so they cannot drift
    /// apart.
    /// </summary>
    private const string NvlddmkmList = "https://github.com/djdallmann/GamingPCSetup/blob/master/CONTENT/RESEARCH/FINDINGS/registrykeys_nvlddmkm.txt";

    /// <summary>
    /// One entry per tweak GarteVia does not offer; built once when the class is first used and
    /// never changed afterwards, so callers can hold on to the list and enumerate it without
    /// copying. Each entry is built from a display name, a page label taken from the constants
    /// above, a plain-language reason, and a list of source links. The list keeps the page sections
    /// in the same order as the constants, except for the entries appended at the end, which each
    /// carry their own page label; anything that groups entries by page should group on that label
    /// rather than on position in the list. An entry with an empty link array is allowed and means
    /// the reason rests on Windows behaviour alone.
    /// </summary>
    public static IReadOnlyList<SkippedTweak> All { get; } =
    [
        // ---- General › Core
        new("Serial port services off", Core,
            "Serial, Serenum and sermouse are drivers that only load when a real COM port exists, so turning them " +
            "off saves nothing on most PCs and breaks real COM ports (some UPS units and older devices).",
            ["https://learn.microsoft.com/en-us/windows-hardware/drivers/install/inf-addservice-directive", "https://learn.microsoft.com/en-us/windows-hardware/drivers/serports/"]),
        new("VPN-related services off", Core,
            "RasMan also dials Broadband (PPPoE) connections, so a PC that connects that way would lose its " +
            "internet; IKEEXT is used by Xbox Live networking and party chat; and these services only start when " +
            "needed, so there is nothing to gain.",
            ["https://learn.microsoft.com/en-us/windows/iot/iot-enterprise/optimize/services", "https://github.com/agadiffe/WindowsMize"]),
        new("Hung app timeout (HungAppTimeout)", Core,
            "A lower value makes Windows mark games as \"Not responding\" while they load or build shaders, with " +
            "no gain. \"Auto-close blocking apps\" covers frozen apps at shutdown instead.",
            ["https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-systemparametersinfow", "https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-ishungappwindow"]),
        new("Shorter shutdown wait (WaitToKillAppTimeout)", Core,
            "A shorter wait can end apps that are still saving when you shut down, and its effect on Windows 11's " +
            "shutdown screen couldn't be verified.",
            ["https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-systemparametersinfow", "https://learn.microsoft.com/en-us/windows/win32/shutdown/shutdown-changes-for-windows-vista"]),
        new("Copilot off on Windows 11 24H2 and later", Core,
            "Copilot is a normal Store app there; the only Copilot policy is deprecated and doesn't affect the " +
            "app. Uninstall it in Settings › Apps (reinstall from the Microsoft Store) instead.",
            ["https://learn.microsoft.com/en-us/windows/client-management/manage-windows-copilot"]),
        new("Sleep Study off", Power,
            "Windows has no switch for it: the values tweak packs set (SleepStudyDisabled and others) aren't read, " +
            "and the only known trick points its trace folder at an invalid path so Sleep Study fails to start " +
            "(Windows 11 only, one community source). Sleep Study is designed to add no activity, so there's " +
            "nothing to gain, and you'd lose the battery-drain reports of powercfg /sleepstudy.",
            ["https://learn.microsoft.com/en-us/windows-hardware/design/device-experiences/modern-standby-sleepstudy",
             "https://ntlite.com/community/threads/discussion-sleep-study.2854/",
             "https://learn.microsoft.com/en-us/windows-hardware/design/device-experiences/powercfg-command-line-options"]),
        new("Power telemetry off", Power,
            "There is no single real setting: the candidate kernel values are undocumented and unmeasured. " +
            "\"Energy estimation off\" covers the one value Windows is shown to read, and Windows' daily " +
            "power-efficiency check is a row in \"Data-collection scheduled tasks off\".",
            ["https://github.com/nohuto/win-config/blob/main/power/desc.md", "https://learn.microsoft.com/en-us/windows-server/remote/remote-desktop-services/remote-desktop-services-vdi-optimize-configuration"]),
        new("Power saving off for every device", Power,
            "What Device Manager's \"Allow the computer to turn off this device\" does depends on each driver, " +
            "Microsoft warns against changing it on Modern Standby PCs, and some drivers don't take the old " +
            "value back. The devices that matter for games (external USB ones) are covered by the USB presets " +
            "(Hardware › Peripherals) and USB hub power saving.",
            ["https://learn.microsoft.com/en-us/windows-hardware/drivers/kernel/wmi-and-the-power-management-tab",
             "https://learn.microsoft.com/en-us/windows-hardware/drivers/wdf/user-control-of-device-idle-and-wake-behavior",
             "https://github.com/qualcomm/qcom-usb-kernel-drivers/issues/27"]),
        new("Audio device kept at full power (IdlePowerState D0)", Power,
            "With both idle timers at 0 (\"Audio power saving off\") the device never powers down, so " +
            "IdlePowerState isn't used at all; Microsoft's own pages disagree on its values.",
            ["https://learn.microsoft.com/en-us/windows-hardware/drivers/audio/portcls-registry-power-settings",
             "https://learn.microsoft.com/en-us/windows-hardware/drivers/audio/audio-device-class-inactivity-timer-implementation"]),
        new("USB Audio 2.0 idle power-down", Power,
            "No documented or verified idle setting exists for usbaudio2.sys; such devices are covered by USB " +
            "selective suspend (Hardware › Peripherals).",
            ["https://learn.microsoft.com/en-us/windows-hardware/drivers/audio/portcls-registry-power-settings"]),

        // ---- General › Privacy
        new("Help Experience Improvement Program off", Privacy,
            "The policy only affects the old Windows Help app, which Microsoft retired in Windows 10, so it does " +
            "nothing on Windows 10 and 11.",
            ["https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-admx-helpandsupport",
             "https://learn.microsoft.com/en-us/windows-hardware/customize/desktop/unattend/microsoft-windows-helpandsupport-helpandsupport"]),
        new("Content delivery / suggested content off (separate card)", Privacy,
            "These are the same Settings switches as \"Ads and suggestions off\", so they're part of that card: " +
            "two cards must never own the same value. The master content-delivery switches are undocumented and " +
            "also turn off Windows Spotlight, so they aren't touched.",
            ["https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-experience"]),
        new("Application Telemetry and Inventory Collector policies", Privacy,
            "Microsoft says both have no effect once the Customer Experience Improvement Program is off " +
            "(\"CEIP usage data off\" on this page). The compatibility tasks themselves are in \"Data-collection " +
            "scheduled tasks off\".",
            ["https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-admx-appcompat"]),
        new("Task Manager network/GPU usage history off", Privacy,
            "There is no setting: the history comes from the System Resource Usage Monitor, and the only way to " +
            "stop it is turning off the Diagnostic Policy Service, which breaks Settings' data and battery usage " +
            "pages and network troubleshooting.",
            ["https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-privacy"]),
        new("Telemetry ETW autologgers off", Privacy,
            "No credible source lists which boot trace sessions are telemetry-only; the documented way to send " +
            "less is the diagnostic data level (\"Minimum diagnostic data\"), and DiagTrack's own trace only " +
            "records while that service runs.",
            ["https://learn.microsoft.com/en-us/windows/win32/etw/configuring-and-starting-an-autologger-session"]),
        new("WMI/CIMOM logging level", Privacy,
            "Microsoft documents this value for Windows versions before Vista only; since Vista WMI logs through " +
            "ETW, so changing it does nothing.",
            ["https://learn.microsoft.com/en-us/windows/win32/wmisdk/logging-wmi-activity"]),

        // ---- General › Quality of life
        new("Classic Alt+F4 shutdown dialog", Qol,
            "There is no such setting: pressing Alt+F4 on the desktop already opens the classic Shut Down Windows " +
            "dialog on Windows 10 and 11.",
            []),
        new("Taskbar Chat off", Qol,
            "The Chat (Teams) button only existed in Windows 11 21H2 and 22H2; Microsoft removed it in 23H2, so " +
            "supported Windows has nothing to turn off.",
            ["https://github.com/Raphire/Win11Debloat"]),
        new("Solid taskbar", Qol,
            "The real setting is \"Transparency effects off\" (General › Core); the other values that circulate " +
            "either do the opposite or don't work on Windows 11.",
            ["https://learn.microsoft.com/en-us/uwp/api/windows.ui.viewmanagement.uisettings.advancedeffectsenabled"]),
        new("Delete unused default power plans", Qol,
            "Only tidies the plan list (no speed change); Modern Standby PCs only have Balanced anyway; device " +
            "makers' tools and apps that switch to High performance by its ID would break; and Windows has no " +
            "documented way to export a plan exactly for Undo.",
            ["https://learn.microsoft.com/en-us/windows/win32/power/power-policy-settings",
             "https://learn.microsoft.com/en-us/windows/win32/api/powrprof/nf-powrprof-powerimportpowerscheme"]),
        new("Suggested actions off", Qol,
            "Microsoft retired Suggested actions; the feature isn't in Windows 11 24H2 or 25H2, and it only " +
            "ever existed in a few regions.",
            []),

        // ---- Hardware › GPU
        new("NVIDIA App / GeForce update prompts off", Gpu,
            "The likely setting (the NVIDIA App's NotifyNewDisplayUpdates) hasn't been checked in a test PC yet, " +
            "automatic driver downloads are already off by default, and turning off NVIDIA's update tasks would " +
            "also hide security fixes. The NVIDIA App's own notification settings are the safe way.",
            ["https://github.com/Wagnard/display-drivers-uninstaller"]),
        new("NVIDIA driver telemetry values (SendTelemetryData, OptInOrOutPreference, FTS)", Gpu,
            "NVIDIA's own driver package already sets SendTelemetryData to 0 (as a key's default value, not " +
            "where scripts write it), and nothing shows the current NVIDIA App reads the others. NVIDIA's " +
            "crash-report tasks are a separate card.",
            ["https://github.com/galkinvv/galkinvv.github.io/tree/master/infs", "https://github.com/undergroundwires/privacy.sexy"]),
        new("NVIDIA driver logging off (RmLogonRC, RMCtxswLog)", Gpu,
            "RmLogonRC is already off. NVIDIA's Windows driver turns RMCtxswLog on by itself (= 3); what " +
            "depends on it isn't documented, the driver may switch it back, and no gain was measured.",
            [NvRm, ClassKeyList]),
        new("DMA remapping off for the NVIDIA driver", Gpu,
            "DMA remapping (Kernel DMA Protection) stops devices reading memory they shouldn't; turning it off " +
            "lowers a protection, with no measured gain. See \"Why we don't do this\" in Extreme tweaks — read first.",
            ["https://learn.microsoft.com/en-us/windows/security/hardware-security/kernel-dma-protection-for-thunderbolt",
             "https://learn.microsoft.com/en-us/windows-hardware/drivers/pci/enabling-dma-remapping-for-device-drivers"]),
        new("Per-CPU-core DPC (RmGpsPsEnablePerCpuCoreDpc)", Gpu,
            "No list of values the driver reads contains it, and NVIDIA's code uses \"GPS\" for laptop power " +
            "sharing. Tweak packs write it to five different places at once because nobody knows where (or " +
            "whether) it's read.",
            [ClassKeyList, NvlddmkmList, "https://github.com/NVIDIA/open-gpu-kernel-modules/blob/main/src/common/inc/gps.h"]),
        new("Display power saving off (DisplayPowerSaving)", Gpu,
            "Current NVIDIA drivers don't contain the value any more (checked in 591.86), and what older drivers " +
            "did with it was never documented.",
            [NvlddmkmList, "https://github.com/NVIDIA/open-gpu-kernel-modules/discussions/638"]),
        new("GPU PCIe ASPM keys (RMDisableGpuASPMFlags and others)", Gpu,
            "Their meaning is undocumented, and NVIDIA's source shows desktop ASPM is only enabled when the motherboard asks for it. " +
            "Windows' documented \"PCI Express power saving off\" (General › Power plan) already covers the link.",
            [NvRm, ClassKeyList]),
        new("Clock/power gating, ELPG, GC6 and clock slowdown keys", Gpu,
            "These are per-card bitmasks NVIDIA and laptop makers tune for each model, with no public meaning " +
            "and no measured gain. GC6 is a laptop feature (RmDisableGc6 isn't in current desktop drivers), and " +
            "the slowdown keys touch overheating protection, which we never change.",
            [ClassKeyList, NvlddmkmList]),
        new("Prefer contiguous system memory (PreferSystemMemoryContiguous)", Gpu,
            "The driver reads it, but its meaning is undocumented; claims about stability are unsourced.",
            [ClassKeyList, NvlddmkmList]),
        new("Direct Flip / independent flip on (EnableDirectFlip, EnableIndependentFlip)", Gpu,
            "Windows already uses Direct Flip and independent flip automatically for fullscreen and flip-model " +
            "games, so setting them on changes nothing and setting them off could only hurt.",
            ["https://learn.microsoft.com/en-us/windows-hardware/drivers/display/direct-flip-of-video-memory",
             NvlddmkmList]),
        new("NVIDIA Direct Flip and VRR values (VRDirectFlip…, vrr…)", Gpu,
            "They belong to VR direct mode and have no documented meaning, default or measured effect. Windows " +
            "11's documented \"Optimise windowed games\" card (this tab) gives windowed games flip-model " +
            "presentation and variable refresh rate instead.",
            [NvlddmkmList, "https://support.microsoft.com/en-us/windows/hardware/display-graphics/optimizations-for-windowed-games-in-windows-11"]),
        new("PCI latency timer (PciLatencyTimerControl)", Gpu,
            "The PCI latency timer doesn't exist on PCI Express, which every modern graphics card uses.",
            [NvRm, "https://github.com/torvalds/linux/blob/master/drivers/pci/pci.c"]),
        new("UVM off (UvmDisable)", Gpu,
            "It turns off CUDA's unified memory, which can break AI tools, renderers and other CUDA apps, with " +
            "no gaming gain.",
            [NvlddmkmList]),
        new("AMD and Intel graphics driver tweaks", Gpu,
            "No source verifies any AMD or Intel driver registry value or its effect, so these cards get no " +
            "driver tweaks.",
            ["https://github.com/valleyofdoom/PC-Tuning/blob/main/docs/configure-amd.md"]),

        // ---- Hardware › Storage
        new("NVMe and Storport registry power values (IdlePowerMode, EnableIdlePowerManagement)", Storage,
            "The StorNVMe values are undocumented; Storport idle power management is already off by default on " +
            "desktops and only used on Modern Standby laptops. \"NVMe SSD power saving off\" uses Windows' " +
            "documented plan settings instead.",
            ["https://learn.microsoft.com/en-us/windows-hardware/drivers/storage/registry-entries-for-storport-miniport-drivers",
             "https://learn.microsoft.com/en-us/windows-hardware/drivers/storage/stornvme-feature-support"]),
        new("NVMe idle timeout 0 and NOPPME", Storage,
            "What an idle timeout of 0 means (never or immediately) isn't documented, and NOPPME only lets the " +
            "drive use more power for background work; neither changes latency. With the latency tolerances at " +
            "0 (\"NVMe SSD power saving off\") the timeouts don't matter anyway.",
            ["https://learn.microsoft.com/en-us/windows-hardware/design/component-guidelines/power-management-for-storage-hardware-devices-nvme"]),
        new("Short (8.3) file names off", Storage,
            "No gaming gain: on Windows 10 and 11 only the system drive still creates short names. Old " +
            "installers and scripts can break, and Undo couldn't give short names back to files created in the " +
            "meantime.",
            ["https://learn.microsoft.com/en-us/windows-server/administration/windows-commands/fsutil-8dot3name"]),
        new("Hard drive head parking off (APM)", Storage,
            "Windows has no setting for it: there's no power plan setting and Windows' SATA driver never sends " +
            "it. Only tools that talk to the drive directly can change it, and the drive forgets it when it " +
            "loses power.",
            ["https://blog.example/2012/10/27/harddrive-load-cycles"]),

        // ---- Hardware › Peripherals
        new("Mouse and keyboard data queue size", Peripherals,
            "It only sets the size of a buffer (100 entries by default); measurements show no latency change, " +
            "and a too-small buffer can drop input.",
            ["https://github.com/djdallmann/GamingPCSetup/blob/master/CONTENT/RESEARCH/WINDRIVERS/README.md",
             "https://learn.microsoft.com/en-us/windows-hardware/drivers/ddi/kbdmou/nc-kbdmou-pservice_callback_routine"]),
        new("Other per-device USB power values (AllowIdleIrpInD3, SelectiveSuspendEnabled, SelectiveSuspendOn)", Peripherals,
            "AllowIdleIrpInD3 is undocumented; SelectiveSuspendEnabled and SelectiveSuspendOn are values device " +
            "makers use to turn suspend on, and Windows already keeps mice and keyboards out of selective " +
            "suspend by default. The documented switches (Device Manager's checkbox, and " +
            "EnhancedPowerManagementEnabled for controllers) are in the USB presets on this tab and " +
            "\"USB selective suspend off\".",
            ["https://learn.microsoft.com/en-us/windows-hardware/drivers/hid/selective-suspend-for-hid-over-usb-devices",
             "https://learn.microsoft.com/en-us/windows-hardware/drivers/wdf/user-control-of-device-idle-and-wake-behavior"]),
        new("USB controller interrupt moderation (xHCI IMOD) off", Peripherals,
            "It lives in the USB controller's own hardware registers, which Windows has no setting for. Tools " +
            "write it through low-level drivers such as WinRing0, a known-vulnerable driver that Microsoft's " +
            "driver blocklist and Windows Defender stop and that anti-cheat watches for. The controller forgets " +
            "it at every restart, so it can't be backed up and undone like a setting; the best-known tool warns " +
            "it can cause blue screens, and it shows no measurements.",
            ["https://github.com/QuakedK/xHCI-IMOD-Disabler",
             "https://learn.microsoft.com/en-us/windows/security/application-security/application-control/app-control-for-business/design/microsoft-recommended-driver-block-rules"]),

        // ---- Network › Tweaks
        new("TCP auto-tuning restricted or disabled", Network,
            "Games don't use TCP windows (most use UDP), so ping doesn't change, while every download gets " +
            "slower: about 17 Mbps per connection at 30 ms with it disabled. Microsoft says it should never be " +
            "disabled. The \"Low internet speed\" fix puts it back to Normal.",
            ["https://learn.microsoft.com/en-us/windows-server/networking/technologies/network-subsystem/net-sub-performance-tuning-nics",
             "https://learn.microsoft.com/en-us/powershell/module/nettcpip/set-nettcpsetting",
             "https://learn.microsoft.com/en-us/troubleshoot/windows-server/networking/receive-window-auto-tuning-for-http"]),
        new("IPv6 transition technologies off (Teredo, 6to4, ISATAP)", Network,
            "6to4 and ISATAP are already off by default on Windows 10 and 11, and turning Teredo off breaks Xbox " +
            "network multiplayer and party chat in some games. No ping benefit.",
            ["https://learn.microsoft.com/en-us/troubleshoot/windows-server/networking/configure-ipv6-in-windows",
             "https://learn.microsoft.com/en-us/powershell/module/networktransition/"]),
        new("Offloads off (checksum, large send)", Network,
            "Microsoft recommends keeping offloads on, even for low latency: turning them off moves work onto " +
            "the processor.",
            ["https://learn.microsoft.com/en-us/windows-server/networking/technologies/network-subsystem/net-sub-performance-tuning-nics",
             "https://learn.microsoft.com/en-us/windows-hardware/drivers/network/using-registry-values-to-enable-and-disable-task-offloading"]),
        new("Packet coalescing off", Network,
            "It only holds back broadcast and multicast background traffic, never the packets of your game, so " +
            "turning it off only costs power.",
            ["https://learn.microsoft.com/en-us/windows-hardware/drivers/network/overview-of-packet-coalescing",
             "https://learn.microsoft.com/en-us/windows-hardware/drivers/network/standardized-inf-keywords-for-packet-coalescing"]),
        new("Temporary IPv6 addresses off", Network,
            "Temporary addresses protect your privacy by changing the address websites see; turning them off " +
            "gives no ping benefit.",
            ["https://learn.microsoft.com/en-us/powershell/module/nettcpip/set-netipv6protocol"]),
        new("Weak host send/receive", Network,
            "Windows uses the strong host model on purpose; weak host is for routers and server load balancing, " +
            "weakens isolation between adapters (for example VPN and Wi-Fi) and helps no game.",
            ["https://learn.microsoft.com/en-us/powershell/module/nettcpip/set-netipinterface"]),
        new("Low-bufferbloat upload cap on the PC (QoS throttle rate)", Network,
            "Windows' packet scheduler slows everything the PC sends with no smart queueing, so the queue just " +
            "moves into your PC; the unit of its throttle rate isn't documented; on home PCs the policy only " +
            "applies with extra settings; and a fixed cap goes out of date when your speed changes. A router " +
            "with SQM (Smart Queue) fixes bufferbloat properly: Network › Bufferbloat has a test and a router " +
            "guide.",
            ["https://learn.microsoft.com/en-us/windows-server/networking/technologies/qos/qos-policy-manage",
             "https://learn.microsoft.com/en-us/answers/questions/2277295/qos-dscp-problems",
             "https://www.bufferbloat.net/projects/bloat/wiki/What_can_I_do_about_Bufferbloat/"]),
        new("Reduce Speed On Power Down off (Intel Ethernet)", Network,
            "It only sets the link speed while the PC is asleep or off (for Wake-on-LAN), so nothing changes " +
            "while you play; Intel's forum also reports drivers that ignore it.",
            ["https://community.intel.com/t5/Ethernet-Products/Wake-On-LAN-WOL-speed-setting/td-p/416161",
             "https://community.intel.com/t5/Ethernet-Products/I219-LM-Windows-Driver-setting-Reduce-Speed-on-Power-Down-does/m-p/1692260"]),
        new("Adapter extras (Green Ethernet / GigaLite, flow control, Throughput Booster)", Network,
            "What they do differs from driver to driver and nothing shows a ping gain; flow control off can make " +
            "a busy link drop packets, and Throughput Booster only changes how a Wi-Fi card shares airtime. The " +
            "Adapter Tuner presets only change documented power settings.",
            ["https://learn.microsoft.com/en-us/windows-hardware/drivers/network/standardized-inf-keywords-for-power-management",
             "https://learn.microsoft.com/en-us/windows-hardware/drivers/network/enumeration-keywords"]),
        new("Neighbour (ARP) cache size", Network,
            "The default of 256 entries is far more than a home network needs; the old ArpCacheSize value isn't " +
            "read by Windows 10 and 11.",
            ["https://learn.microsoft.com/en-us/powershell/module/nettcpip/set-netipv4protocol"]),

        // ---- Debloat › Services
        new("Windows Error Reporting service (WerSvc) in the preset", Debloat,
            "Microsoft's guidance says do not disable it: it collects crash reports for Microsoft and for game " +
            "developers, and it only runs when something crashes.",
            ["https://learn.microsoft.com/en-us/windows-server/security/windows-services/security-guidelines-for-disabling-system-services-in-windows-server"]),
        new("Connected Devices Platform (CDPSvc, CDPUserSvc) in the preset", Debloat,
            "Phone Link, Nearby sharing and clipboard sync need it, and turning it off has been reported to " +
            "break Bluetooth, Night light and Xbox features: the preset must never touch those.",
            ["https://learn.microsoft.com/en-us/windows-server/security/windows-services/security-guidelines-for-disabling-system-services-in-windows-server",
             "https://gist.github.com/Aldaviva/0eb62993639da319dc456cc01efa3fe5"]),
        new("Quality Windows Audio Video Experience (QWAVE) and Mobile hotspot (icssvc) in Custom", Debloat,
            "Both are networking services (QWAVE prioritises audio and video streams on your home network; " +
            "icssvc runs Mobile hotspot), and the preset never touches networking. Both start only when needed.",
            ["https://learn.microsoft.com/en-us/windows-server/security/windows-services/security-guidelines-for-disabling-system-services-in-windows-server"]),
        new("Windows Image Acquisition (stisvc) in Custom", Debloat,
            "Scanners and some cameras need it, and it starts only when one is used, so turning it off gains nothing.",
            ["https://learn.microsoft.com/en-us/windows-server/security/windows-services/security-guidelines-for-disabling-system-services-in-windows-server"]),
        new("Contact, message and user-data services (PimIndexMaintenanceSvc, UnistoreSvc, UserDataSvc) in Custom", Debloat,
            "Mail, Calendar, People and some Settings pages stop working without them, and they only run while " +
            "those apps need data.",
            ["https://learn.microsoft.com/en-us/windows/application-management/per-user-services-in-windows"]),

        new("NVIDIA power-gating and clock-gating keys (GC5, ELPG, ELCG/BLCG/SLCG, RMPowerFeature, DRAM PLL)", Gpu,
            "NVIDIA hasn't published what these do, they aren't in the driver's documented registry header, and " +
            "tweak packs disagree on the values. The only value NVIDIA itself writes is for data-centre servers. " +
            "No measured gain, and turning off power features raises idle heat.",
            [NvRm, "https://github.com/NVIDIA/open-gpu-kernel-modules/blob/main/src/nvidia/arch/nvalloc/unix/src/os-hypervisor.c"]),
        new("PowerMizer maximum-performance keys", Gpu,
            "NVIDIA's own driver installer deletes these values on every install, and they aren't in the current " +
            "driver. \"Prefer maximum performance\" in our NVIDIA profile preset is the documented way.",
            [NvlddmkmList, "https://github.com/NVIDIA/nvapi/blob/main/NvApiDriverSettings.h"]),
        new("NVIDIA channel watchdog off and Windows graphics-hang recovery off (TDR off)", Gpu,
            "These turn off the driver's own error recovery, so a hung graphics driver would freeze the whole " +
            "PC instead of recovering. We never turn off a safety recovery; the Longer graphics hang timeout " +
            "card keeps recovery on.",
            ["https://learn.microsoft.com/en-us/windows-hardware/drivers/display/tdr-registry-keys",
             NvRm]),
        new("Power event processor off (EventProcessorEnabled)", Power,
            "The kernel reads this value, but what the power event processor does is undocumented and nobody has " +
            "measured an effect. We don't ship settings whose meaning is unknown.",
            ["https://learn.microsoft.com/en-us/windows-hardware/drivers/kernel/overview-of-the-power-management-framework"]),
        new("Extra kernel worker threads (AdditionalCriticalWorkerThreads / AdditionalDelayedWorkerThreads)", Core,
            "Windows' kernel worker pool grows on demand, so adding \"extra\" threads has no documented or " +
            "measured effect; the only \"16 max\" claim is from a Server 2003 blog.",
            ["https://learn.microsoft.com/en-us/windows-hardware/drivers/kernel/system-worker-threads"]),
        new("Windows' native NVMe driver on Windows 11", Storage,
            "Microsoft supports this only on Windows Server 2025 and blocked the Windows 11 registry trick in " +
            "2026. It swaps the boot drive's driver and has broken drive detection and backup tools.",
            ["https://techcommunity.microsoft.com/blog/windowsservernewsandbestpractices/announcing-native-nvme-in-windows-server-2025-ushering-in-a-new-era-of-storage-p/4477353",
             "https://learn.microsoft.com/en-us/windows-hardware/drivers/storage/stornvme-feature-support"]),
        new("Force the old NT heap (Segment Heap off)", Core,
            "ntdll reads the value, but it only forces some system and Store apps back to the older heap, uses " +
            "a little more memory, and loses the Segment Heap's hardening. No measured gain; games use the old " +
            "heap anyway.",
            ["https://learn.microsoft.com/en-us/windows/win32/sbscs/application-manifests#heaptype"]),
        new("MSI mode for audio, network, SATA and USB controllers", Advanced,
            "SATA, NVMe and USB already use Message Signaled Interrupts with Windows' own drivers, so there's " +
            "nothing to change; Microsoft ships HD Audio with it off on purpose; and forcing it on a vendor " +
            "SATA/RAID driver can stop Windows from starting.",
            ["https://learn.microsoft.com/en-us/windows-hardware/drivers/kernel/enabling-message-signaled-interrupts-in-the-registry"]),
        new("Disabling the HPET and PIC devices in Device Manager", Advanced,
            "Both are null-driver nodes that only reserve legacy hardware resources, so disabling them stops " +
            "nothing; x64 Windows uses the APIC and the TSC regardless, and no benchmark shows a timing change.",
            ["https://learn.microsoft.com/en-us/windows/win32/sysinfo/acquiring-high-resolution-time-stamps"]),
        new("Disabling the Hyper-V virtualization infrastructure driver", Advanced,
            "It stops Hyper-V, WSL 2, Windows Sandbox and Docker. The documented way to turn the hypervisor off " +
            "is the Windows hypervisor off card (Advanced › Security), not disabling a system device.",
            ["https://learn.microsoft.com/en-us/virtualization/hyper-v-on-windows/about/"]),
    ];
}
