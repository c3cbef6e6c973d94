/*
 * Holds the addresses cited as evidence for tweaks, as string constants loosely grouped by topic.
 * The class is internal and static, so only this assembly can use the constants, and because they
 * are const their text is copied into each place that uses them at build time. Nothing here
 * fetches, opens or checks an address; each is plain text, so a moved or wrong page goes unnoticed
 * until someone follows it. Several tweaks can cite the same constant, so editing one value
 * changes the evidence for all of them.
 */
namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>Where one piece of a tweak's evidence came from.</summary>
internal static class Src
{
    /// <summary>
    /// Matches the live setting calls ILiveSettings makes; its SetUiEffect parameter spiSetAction
    /// is an action code of this function.
    /// </summary>
    public const string SystemParametersInfo = "https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-systemparametersinfow";

    /// <summary>
    /// Platform guidance on trimming services, run keys, shutdown behaviour and disk cleanup
    /// follows.
    /// </summary>
    public const string VdiGuide = "https://learn.microsoft.com/en-us/windows-server/remote/remote-desktop-services/remote-desktop-services-vdi-optimize-configuration";
    public const string IotServices = "https://learn.microsoft.com/en-us/windows/iot/iot-enterprise/optimize/services";
    public const string ServerServices = "https://learn.microsoft.com/en-us/windows-server/security/windows-services/security-guidelines-for-disabling-system-services-in-windows-server";
    public const string RunKeys = "https://learn.microsoft.com/en-us/windows/win32/setupapi/run-and-runonce-registry-keys";
    public const string ShutdownVista = "https://learn.microsoft.com/en-us/windows/win32/shutdown/shutdown-changes-for-windows-vista";
    public const string AutoEndTasksLegacy = "https://learn.microsoft.com/en-us/previous-versions/windows/it-pro/windows-server-2003/cc736867(v=ws.10)";
    public const string Win32Priority = "https://learn.microsoft.com/en-us/previous-versions/cc976120(v=technet.10)";
    public const string DiskCleanup = "https://learn.microsoft.com/en-us/windows/win32/lwef/disk-cleanup";
    public const string Copilot = "https://learn.microsoft.com/en-us/windows/client-management/manage-windows-copilot";
    /// <summary>
    /// This and the next entry both cover reserved storage, the setting
    /// IStorageSettingsWriter.SetReservedStorage switches; one describes the feature, the other its
    /// PowerShell command.
    /// </summary>
    public const string ReservedStorage = "https://learn.microsoft.com/en-us/windows-hardware/manufacture/desktop/dism-storage-reserve";
    public const string ReservedStoragePs = "https://learn.microsoft.com/en-us/powershell/module/dism/set-windowsreservedstoragestate";

    public const string WindowsSearch = "https://learn.microsoft.com/en-us/windows/win32/search/-search-3x-wds-overview";
    public const string UiSettingsTransparency = "https://learn.microsoft.com/en-us/uwp/api/windows.ui.viewmanagement.uisettings.advancedeffectsenabled";
    public const string GameMode = "https://support.xbox.com/en-US/help/games-apps/game-setup-and-play/use-game-mode-gaming-on-pc";
    public const string CspWindowsAi = "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-windowsai";

    /// <summary>
    /// Policy configuration references, one per policy area named in the constant.
    /// </summary>
    public const string CspSearch = "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-search";
    public const string CspUpdate = "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-update";
    public const string CspStorage = "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-storage";
    public const string CspPrivacy = "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-privacy";
    public const string CspApplicationManagement = "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-applicationmanagement";
    public const string EdgeStartupBoost = "https://learn.microsoft.com/en-us/deployedge/microsoft-edge-policies/startupboostenabled";

    public const string EdgeBackgroundMode = "https://learn.microsoft.com/en-us/deployedge/microsoft-edge-policies/backgroundmodeenabled";
    /// <summary>
    /// Power references; PowerCfg covers command-line scheme operations like those IPowerWriter
    /// exposes.
    /// </summary>
    public const string PowerCfg = "https://learn.microsoft.com/en-us/windows-hardware/design/device-experiences/powercfg-command-line-options";
    public const string CallNtPowerInformation = "https://learn.microsoft.com/en-us/windows/win32/api/powerbase/nf-powerbase-callntpowerinformation";

    /// <summary>
    /// Sleep and device idle references: hybrid sleep, idle timeout, allowed sleep states, and
    /// audio and driver idle power.
    /// </summary>
    public const string SystemPowerStates = "https://learn.microsoft.com/en-us/windows/win32/power/system-power-states";
    public const string HybridSleep = "https://learn.microsoft.com/en-us/windows-hardware/customize/power-settings/sleep-settings-hybrid-sleep";
    public const string SleepIdle = "https://learn.microsoft.com/en-us/windows-hardware/customize/power-settings/sleep-settings-sleep-idle-timeout";
    public const string AllowSleepStates = "https://learn.microsoft.com/en-us/windows-hardware/customize/power-settings/sleep-settings-allow-sleep-states";
    public const string PortClsPower = "https://learn.microsoft.com/en-us/windows-hardware/drivers/audio/portcls-registry-power-settings";
    public const string AudioIdleTimer = "https://learn.microsoft.com/en-us/windows-hardware/drivers/audio/audio-device-class-inactivity-timer-implementation";
    public const string DeviceIdleUserControl = "https://learn.microsoft.com/en-us/windows-hardware/drivers/wdf/user-control-of-device-idle-and-wake-behavior";
    /// <summary>
    /// From here on the entries are community repositories, not platform documentation; the first
    /// five share one repository and differ only in the file path within it.
    /// </summary>
    public const string DjdallmannWinKernel = "https://github.com/djdallmann/GamingPCSetup/blob/master/CONTENT/RESEARCH/WINKERNEL/README.md";
    public const string DjdallmannServices = "https://github.com/djdallmann/GamingPCSetup/blob/master/CONTENT/DOCS/SERVICES/README.md";
    public const string DjdallmannWinDrivers = "https://github.com/djdallmann/GamingPCSetup/blob/master/CONTENT/RESEARCH/WINDRIVERS/README.md";
    /// <summary>
    /// This and the next entry point at plain-text findings files rather than readme pages.
    /// </summary>
    public const string DjdallmannNvidiaClassKeys = "https://github.com/djdallmann/GamingPCSetup/blob/master/CONTENT/RESEARCH/FINDINGS/registrykeys_displayadapter_class_4d36e968-e325-11ce-bfc1-08002be10318.txt";

    public const string DjdallmannNvlddmkmKeys = "https://github.com/djdallmann/GamingPCSetup/blob/master/CONTENT/RESEARCH/FINDINGS/registrykeys_nvlddmkm.txt";
    public const string ValleyOfDoomPcTuning = "https://github.com/valleyofdoom/PC-Tuning";
    /// <summary>
    /// Unlike its neighbours this points at a single source file, not a whole repository.
    /// </summary>
    public const string WindhawkStartupDelay = "https://github.com/ramensoftware/windhawk-mods/blob/main/mods/startup-app-delay-fix.wh.cpp";
    public const string WindowsMize = "https://github.com/agadiffe/WindowsMize";
    public const string Sophia = "https://github.com/farag2/Sophia-Script-for-Windows";
    public const string WinUtil = "https://github.com/ChrisTitusTech/winutil";
    /// <summary>
    /// Points at an XML resource file rather than a page.
    /// </summary>
    public const string UnattendPauseUpdates = "https://github.com/cschneegans/unattend-generator/blob/master/resource/PauseWindowsUpdate.xml";
}
