using GarteVia.Core.Games;
using GarteVia.Core.Startup;
using GarteVia.Core.Tweaks.Catalog;

namespace GarteVia.Core.Tweaks;

/// <summary>
/// The single ordered list of every tweak. The order here is the order of apply, of display and of
/// undo lists, so moving an entry changes what users see first; Startup apps is kept last on
/// purpose.
/// </summary>
public static class TweakCatalog
{
    /// <summary>
    /// Spread entries (..) insert each group's own All list in place, in that group's order; a
    /// tweak appearing both in a group's All and as a single entry would be listed twice.
    /// </summary>
    public static IReadOnlyList<ITweak> All { get; } =
    [
        FpsTweaks.UltimatePerformance,
        FpsTweaks.UsbSelectiveSuspendOff,
        FpsTweaks.PcieAspmOff,
        FpsTweaks.GameModeOn,
        FpsTweaks.GameDvrOff,
        FpsTweaks.HagsOn,
        FpsTweaks.GamesSchedulingPriority,
        VisualEffects.BestPerformance,
        FpsTweaks.TransparencyOff,
        FpsTweaks.BackgroundAppsOff,
        FpsTweaks.PowerThrottlingOff,
        FpsTweaks.Win32PrioritySeparation,
        FpsTweaks.CoreParkingOff,
        GeneralTweaks.NotificationsOff,
        GeneralTweaks.AnimationsOff,
        GeneralTweaks.ExperimentalFeaturesOff,
        GeneralTweaks.FirstSignInAnimationOff,
        GeneralTweaks.CeipOff,
        GeneralTweaks.RecallClickToDoOff,
        GeneralTweaks.InkingTypingPersonalisationOff,
        GeneralTweaks.OnlineSpeechRecognitionOff,
        GeneralTweaks.ScheduledTasksOff,
        .. CoreTweaks.All,
        .. PowerTweaks.All,
        .. PrivacyTweaks.All,
        .. QolTweaks.All,
        .. AppOptimiseTweaks.All,
        .. PowerPlanTweaks.All,
        // cursor acceleration, keyboard repeat rate, accessibility shortcuts, USB device-drop fix
        InputTweaks.MouseAccelerationOff,
        InputTweaks.KeyboardRepeatFastest,
        InputTweaks.AccessibilityShortcutsOff,
        InputTweaks.UsbHidPowerSavingOff,
        InputTweaks.UsbControllerPowerOff,
        InputTweaks.GlobalTimerRequests,
        .. GpuTweaks.All,
        GpuTweaks.GamePotatoGraphics, // game potato-graphics menu
        .. HardwareTweaks.All, // USB 3 and drive tweaks (shown on the Hardware page, beside its read-only graphics card, memory, drives and storage tips)
        TimerTweaks.TimerHoldAtStartup,
        AppSettingsTweaks.StartWithWindows, // the app's own settings, like starting with Windows
        AdapterTweaks.AdapterPowerSavingOff,
        AdapterTweaks.EnergyEfficientEthernetOff,
        AdapterTweaks.InterruptModerationOff,
        AdapterTweaks.WifiRoamingLowest,
        AdapterTweaks.WifiPowerSavingOff,
        AdapterTweaks.WifiMimoPowerSaveOff,
        AdapterTweaks.WifiUapsdOff,
        NetworkTweaks.ThrottlingIndex,
        NetworkTweaks.NagleOff,
        NetworkTweaks.DeliveryOptimizationOff,
        .. NetworkResearchTweaks.All,
        InternetTweaks.Dns,    // DNS through the settings box
        NetworkToolTweaks.GameQos, // button-style tools
        NetworkToolTweaks.AdapterTuner,
        HighRiskTweaks.GpuMsi,    // MSI mode
        .. SecurityTweaks.All,    // single-user device security (Security page)
        .. ExmParityTweaks.All,
        .. ExmExperimentalTweaks.All,
        .. DebloatTweaks.All,     // optional optimise/debloat (Windows page)
        .. FixTweaks.All,         // optional quality-of-life fixes
        GameTweaks.FortniteSettings, // Fortnite settings box (its Launch page)
        .. GameFileTweaks.All,
        // OS frame-cap boxes (FPS Limiter page)
        FrameCapTweaks.NvidiaMaxFrameRate,
        FrameCapTweaks.NvidiaVsyncOff,
        FrameCapTweaks.Cs2FpsMax,
        AppTweaks.StartupApps,    // Startup apps page (last in the order)
    ];
}
