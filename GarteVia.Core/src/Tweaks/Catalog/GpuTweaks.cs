/*
 * Builds the graphics-card part of the tweak catalog as static, init-only tweak objects, plus a
 * method that derives GPU tips from a SystemInfo. Each NVIDIA tweak is gated by
 * NvidiaDriverKeyTweak.NeedsNvidia, and GamePotatoGraphics reuses the Fortnite tweak's WhyNot
 * check. Static initializers run top to bottom, so Added and GpuPreferences must stay above the
 * tweaks that read them. All must stay below every tweak it lists, or it would hold nulls.
 * RestartEffect is a property, so it builds a new SideEffect on every read. PotatoTips likewise
 * returns a new list on every call.
 */
using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// The graphics card's tweaks on Hardware › GPU and Hardware › Potato graphics: NVIDIA driver
/// settings and class-key values, the NVIDIA audio device, and Windows' own graphics settings.
/// Most of the NVIDIA ones have to be redone after a clean driver install.
/// </summary>
public static class GpuTweaks
{
    /// <summary>
    /// Every tweak in this class reads this one value for its Added property. Static initializers
    /// run in textual order, so it must stay above them.
    /// </summary>
    private static readonly DateOnly Added = new(2026, 10, 2);

    /// <summary>Windows' per-user graphics preferences, which hold the windowed-game switches.</summary>
    private static readonly RegistryPath GpuPreferences = RegistryPath.Parse(
        @"HKCU\Software\Microsoft\DirectX\UserGpuPreferences", RegistryViewKind.Native64);

    /// <summary>Side effect for tweaks that need a restart.</summary>
    private static SideEffect RestartEffect =>
        new(SideEffectKind.Restart, "Takes effect after a restart.");

    /// <summary>The two ready NVIDIA Base Profile setups; the page shows them as two preset cards.</summary>
    public static NvidiaProfilePresetTweak ProfilePreset { get; } = new()
    {
        Id = TweakId.Parse("high.nvidia-profile-preset"),
        Source = new TweakSource(Confidence.Documented, "NVIDIA's defaults (low latency off, normal power management, driver-default shader cache).",
            ["https://github.com/NVIDIA/nvapi/blob/main/NvApiDriverSettings.h"], "Windows 10 and 11 with an NVIDIA graphics card"),
        Category = TweakCategory.HighRisk,
        Tab = TweakTab.HardwareGpu,
        Name = "NVIDIA profile preset",
        ShortDescription = "Sets a few of NVIDIA Control Panel's global 3D settings for games: Desktop or Laptop.",
        Details = new TweakDetails(
            "NVIDIA's Base Profile, through the driver's own settings API. Desktop: Low latency mode On, Power management mode " +
            "Prefer maximum performance, Shader cache size Unlimited. Laptop: Low latency mode On only. A copy of all your NVIDIA " +
            "profiles is saved to GarteVia's backups folder first.",
            "Games without their own settings for these use the Base Profile's values.",
            "Switch the tweak off: each setting goes back to what it was.",
            [new SideEffect(SideEffectKind.MorePower, "Desktop: the graphics card keeps its clocks up while a game runs, so it uses more power.")],
            "Low latency mode does nothing in games with NVIDIA Reflex; turn Reflex on there instead."),
        Impact = Impact.Situational,
        Risk = Risk.Moderate,
        Warnings = TweakWarnings.RedoAfterDriverUpdate,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["NVIDIA", "profile", "low latency mode", "power management", "shader cache", "control panel"],
        WhatCanHappen = ["Desktop: the graphics card uses more power in games.", "A clean driver install puts NVIDIA's defaults back."],
        AppliesWhen = NvidiaDriverKeyTweak.NeedsNvidia,
        BlockedWhen = NvidiaProfilePresetTweak.WhyNot,
    };

    /// <summary>Potato graphics in Fortnite: one look, written into Fortnite's own driver profile.</summary>
    public static FortnitePotatoGraphicsTweak FortnitePotatoGraphics { get; } = new()
    {
        Id = TweakId.Parse("fps.fortnite-potato-graphics"),
        Source = new TweakSource(Confidence.Documented, "Nothing set: NVIDIA's own values for Fortnite apply.",
            ["https://github.com/NVIDIA/nvapi/blob/main/NvApiDriverSettings.h"], "Windows 10 and 11 with an NVIDIA graphics card, for Fortnite"),
        Category = TweakCategory.HardwareTools,
        Tab = TweakTab.HardwarePotato,
        Name = "Potato graphics in Fortnite",
        ShortDescription = "Makes Fortnite's textures blurry and flat through the NVIDIA driver, for more FPS on a weak graphics card.",
        Details = new TweakDetails(
            "The NVIDIA driver profile for Fortnite (FortniteClient-Win64-Shipping.exe): Antialiasing - Transparency Supersampling, " +
            "Texture filtering - Driver Controlled LOD Bias off, Texture filtering - LOD Bias (DX) as the look you pick, and " +
            "Texture filtering - Quality High performance. Other games aren't touched.",
            "A higher LOD bias makes the graphics card use smaller, blurrier textures, which is lighter on a weak card.",
            "Switch the tweak off: each value goes back to what it was. Fortnite picks it up the next time it starts.",
            [new SideEffect(SideEffectKind.Appearance, "Fortnite looks blurry and flat: that's the point.")],
            "It helps most on weak or old graphics cards; a fast card gains little."),
        Impact = Impact.Situational,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.PersonalPreference,
        Added = Added,
        Keywords = ["potato graphics", "Fortnite", "LOD bias", "blurry", "NVIDIA", "FPS"],
        WhatCanHappen = ["Fortnite looks blurry and flat.", "Fortnite picks up the change the next time it starts."],
        AppliesWhen = NvidiaDriverKeyTweak.NeedsNvidia,
        BlockedWhen = FortnitePotatoGraphicsTweak.WhyNot,
        NoChangesReason = "Choose a look first.",
    };

    /// <summary>The same looks for any other game's program; the option names the pairs.</summary>
    public static GamePotatoGraphicsTweak GamePotatoGraphics { get; } = new()
    {
        Id = TweakId.Parse("fps.game-potato-graphics"),
        Source = new TweakSource(Confidence.Documented, "Nothing set: NVIDIA's own values for each game apply.",
            ["https://github.com/NVIDIA/nvapi/blob/main/NvApiDriverSettings.h"], "Windows 10 and 11 with an NVIDIA graphics card"),
        Category = TweakCategory.HardwareTools,
        Tab = TweakTab.HardwarePotato,
        Name = "Potato graphics in other games",
        ShortDescription = "The Fortnite potato looks, for the other games you pick.",
        Details = new TweakDetails(
            "The NVIDIA driver profile of each game program you pick (a program given by its path gets a profile of its own): " +
            "the same four texture settings as Potato graphics in Fortnite, with the look you pick for that game.",
            "A higher LOD bias makes the graphics card use smaller, blurrier textures, which is lighter on a weak card.",
            "Switch the tweak off: each value goes back to what it was. Each game picks it up the next time it starts.",
            [new SideEffect(SideEffectKind.Appearance, "The games you pick look blurry and flat.")],
            "It helps most on weak or old graphics cards, and only in games that use DirectX."),
        Impact = Impact.Situational,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.PersonalPreference,
        Added = Added,
        Keywords = ["potato graphics", "LOD bias", "blurry", "NVIDIA", "FPS", "games"],
        WhatCanHappen = ["The games you pick look blurry and flat.", "Each game picks up the change the next time it starts."],
        AppliesWhen = NvidiaDriverKeyTweak.NeedsNvidia,
        BlockedWhen = FortnitePotatoGraphicsTweak.WhyNot,
        NoChangesReason = "Pick a game first.",
    };

    /// <summary>The NVIDIA High Definition Audio device on the graphics card, disabled.</summary>
    public static NvidiaHdAudioTweak NvidiaHdAudioOff { get; } = new()
    {
        Id = TweakId.Parse("hw.nvidia-hd-audio-off"),
        Source = new TweakSource(Confidence.Documented, "Enabled.", [Src.DeviceIdleUserControl], "Windows 10 and 11 with an NVIDIA graphics card"),
        Category = TweakCategory.General,
        Tab = TweakTab.HardwareGpu,
        Name = "NVIDIA HD Audio off",
        ShortDescription = "Disables the graphics card's own sound device, which you only need for speakers in your monitor or TV.",
        Details = new TweakDetails(
            "Device Manager › Sound, video and game controllers › NVIDIA High Definition Audio → Disabled (every such device).",
            "The extra sound device can become the default, or grab headphones when the monitor wakes.",
            "Switch the tweak off: the device is enabled again.",
            [new SideEffect(SideEffectKind.FeaturesStop, "No sound through HDMI or DisplayPort to your monitor's or TV's speakers.")],
            "Your headset, speakers and the NVIDIA encoders for clips keep working."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.FixesDeviceDropOuts,
        Risk = Risk.Moderate,
        Warnings = TweakWarnings.RedoAfterDriverUpdate,
        Added = Added,
        Keywords = ["NVIDIA", "HD Audio", "HDMI audio", "sound device", "headphones"],
        WhatCanHappen = ["No sound through your monitor's or TV's speakers.", "A driver update may turn the device back on."],
        AppliesWhen = NvidiaDriverKeyTweak.NeedsNvidia,
        NoChangesReason = "No NVIDIA High Definition Audio device is on this PC.",
    };

    /// <summary>The crash report tasks the NVIDIA driver installs.</summary>
    public static ScheduledTasksTweak NvidiaCrashReportsOff { get; } = new()
    {
        Id = TweakId.Parse("hw.nvidia-crash-reports-off"),
        Source = new TweakSource(Confidence.CommunityVerified, "All enabled, where they exist.",
            [Src.DjdallmannNvlddmkmKeys, Src.WinUtil], "Windows 10 and 11 with an NVIDIA graphics card"),
        Category = TweakCategory.General,
        Tab = TweakTab.HardwareGpu,
        Name = "NVIDIA crash reports off",
        ShortDescription = "Disables the tasks the NVIDIA driver installs to send crash reports to NVIDIA.",
        Details = new TweakDetails(
            "Disables the ticked NVIDIA tasks in Task Scheduler (NvTmRep_CrashReport1 to 4). Tasks that aren't on this PC are skipped. " +
            "Nothing is deleted.",
            "They run every day and at sign-in, and send crash data to NVIDIA.",
            "Switch the tweak off: exactly the tasks that were enabled are enabled again.",
            [new SideEffect(SideEffectKind.FeaturesStop, "NVIDIA no longer gets your driver's crash reports.")],
            "These tasks run briefly; it's a tidy-up more than a speed-up."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.LessTracking,
        Risk = Risk.Safe,
        Warnings = TweakWarnings.RedoAfterDriverUpdate,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["NVIDIA", "crash reports", "scheduled tasks", "telemetry", "NvTmRep"],
        NoChangesReason = "None of NVIDIA's crash report tasks are on this PC.",
        WhatCanHappen = ["A driver update may turn the tasks back on."],
        AppliesWhen = NvidiaDriverKeyTweak.NeedsNvidia,
        Tasks =
        [
            new TweakChoiceValue("\\NvTmRep_CrashReport1_{B2FE1952-0186-46C3-BAEC-A80AA35AC5B8}", "Crash report task 1"),
            new TweakChoiceValue("\\NvTmRep_CrashReport2_{B2FE1952-0186-46C3-BAEC-A80AA35AC5B8}", "Crash report task 2"),
            new TweakChoiceValue("\\NvTmRep_CrashReport3_{B2FE1952-0186-46C3-BAEC-A80AA35AC5B8}", "Crash report task 3"),
            new TweakChoiceValue("\\NvTmRep_CrashReport4_{B2FE1952-0186-46C3-BAEC-A80AA35AC5B8}", "Crash report task 4"),
        ],
    };

    /// <summary>DisableDynamicPstate on every NVIDIA display driver key: the card never clocks down.</summary>
    public static NvidiaDriverKeyTweak GpuForceP0 { get; } = new()
    {
        Id = TweakId.Parse("high.gpu-force-p0"),
        Source = new TweakSource(Confidence.CommunityVerified, "Not set (the card clocks down when idle).",
            [Src.DjdallmannNvidiaClassKeys, Src.ValleyOfDoomPcTuning], "Windows 10 and 11 with an NVIDIA graphics card"),
        Category = TweakCategory.HighRisk,
        Tab = TweakTab.HardwareGpu,
        Name = "GPU at full speed (P0)",
        ShortDescription = "Keeps the NVIDIA graphics card at its full clocks all the time, even on the desktop.",
        Details = new TweakDetails(
            "Each NVIDIA display driver key (HKLM\\SYSTEM\\CurrentControlSet\\Control\\Class\\{4d36e968-e325-11ce-bfc1-08002be10318}\\<nnnn>) " +
            "› DisableDynamicPstate = 1.",
            "The card never drops to a lower power state, so it can't be caught clocking up when a game's load jumps.",
            "Switch the tweak off and restart: the value is removed and the card clocks down again when idle.",
            [new SideEffect(SideEffectKind.MorePower, "The card uses much more power and runs hotter, also on the desktop."),
             new SideEffect(SideEffectKind.Battery, "On a laptop the battery runs down fast."),
             RestartEffect],
            "Modern cards clock up in milliseconds; most games gain nothing you can measure."),
        Impact = Impact.NoMeasuredGain,
        Risk = Risk.High,
        Restart = RestartKind.Restart,
        Warnings = TweakWarnings.RedoAfterDriverUpdate | TweakWarnings.LaptopBattery,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["NVIDIA", "P0", "P-state", "DisableDynamicPstate", "clocks", "power"],
        WhatCanHappen = ["The graphics card runs hot and loud, also on the desktop.", "Must be redone after a driver update.", "Needs a restart."],
        AppliesWhen = NvidiaDriverKeyTweak.NeedsNvidia,
        NoChangesReason = "No NVIDIA display driver was found.",
        ClassValues = [("DisableDynamicPstate", 1)],
    };

    /// <summary>RMHdcpKeyglobZero on every NVIDIA display driver key: HDCP off.</summary>
    public static NvidiaDriverKeyTweak NvidiaHdcpOff { get; } = new()
    {
        Id = TweakId.Parse("high.nvidia-hdcp-off"),
        Source = new TweakSource(Confidence.CommunityVerified, "Not set (HDCP on).",
            [Src.DjdallmannNvidiaClassKeys], "Windows 10 and 11 with an NVIDIA graphics card"),
        Category = TweakCategory.HighRisk,
        Tab = TweakTab.HardwareGpu,
        Name = "NVIDIA HDCP off",
        ShortDescription = "Turns off copy protection (HDCP) on the NVIDIA card's outputs.",
        Details = new TweakDetails(
            "Each NVIDIA display driver key (HKLM\\SYSTEM\\CurrentControlSet\\Control\\Class\\{4d36e968-e325-11ce-bfc1-08002be10318}\\<nnnn>) " +
            "› RMHdcpKeyglobZero = 1.",
            "Some capture cards and monitors show a black screen, or flicker, while HDCP is on.",
            "Switch the tweak off and restart: the value is removed and HDCP is back.",
            [new SideEffect(SideEffectKind.FeaturesStop, "Protected video (streaming services in high quality, Blu-ray) may refuse to play."),
             RestartEffect],
            "It doesn't make games faster; it only helps with capture cards and some displays."),
        Impact = Impact.NoMeasuredGain,
        Risk = Risk.Moderate,
        Restart = RestartKind.Restart,
        Warnings = TweakWarnings.RedoAfterDriverUpdate,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["NVIDIA", "HDCP", "capture card", "copy protection", "RMHdcpKeyglobZero"],
        WhatCanHappen = ["Streaming services may refuse to play in high quality.", "Must be redone after a driver update.", "Needs a restart."],
        AppliesWhen = NvidiaDriverKeyTweak.NeedsNvidia,
        NoChangesReason = "No NVIDIA display driver was found.",
        ClassValues = [("RMHdcpKeyglobZero", 1)],
    };

    /// <summary>ECC memory off on NVIDIA workstation and data-centre cards.</summary>
    public static NvidiaEccTweak NvidiaEccOff { get; } = new()
    {
        Id = TweakId.Parse("high.nvidia-ecc-off"),
        Source = new TweakSource(Confidence.Documented, "On for cards that have ECC.",
            ["https://docs.nvidia.com/deploy/nvidia-smi/index.html"], "Windows 10 and 11 with an NVIDIA card with ECC memory"),
        Category = TweakCategory.HighRisk,
        Tab = TweakTab.HardwareGpu,
        Name = "NVIDIA ECC off",
        ShortDescription = "Turns off error-correcting memory on NVIDIA workstation cards, which frees some memory and bandwidth for games.",
        Details = new TweakDetails(
            "nvidia-smi -e 0 on each NVIDIA card that reports an ECC mode. The card switches at the next restart.",
            "ECC keeps part of the card's memory and bandwidth for checking, which games don't need.",
            "Switch the tweak off and restart: ECC is turned back on.",
            [new SideEffect(SideEffectKind.Other, "Memory errors on the card are no longer found and corrected."),
             RestartEffect],
            "Only workstation and data-centre cards have ECC; GeForce cards don't."),
        Impact = Impact.Small,
        Risk = Risk.High,
        Restart = RestartKind.Restart,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["NVIDIA", "ECC", "nvidia-smi", "workstation", "memory"],
        WhatCanHappen = ["Memory errors on the card go unnoticed.", "Needs a restart."],
        AppliesWhen = NvidiaDriverKeyTweak.NeedsNvidia,
        NoChangesReason = "No NVIDIA card with ECC memory was found.",
    };

    /// <summary>Settings › Display › Graphics › Optimisations for windowed games.</summary>
    public static FixedChangeTweak WindowedGameOptimisations { get; } = new()
    {
        Id = TweakId.Parse("fps.windowed-game-optimisations-on"),
        Source = new TweakSource(Confidence.Documented, "Off on most PCs (Windows turns it on for some).",
            ["https://support.microsoft.com/en-us/windows/optimizations-for-windowed-games-in-windows-11-3f006843-2c7e-4ed0-9a5e-f9389e535952"],
            "Windows 11 (22H2+)"),
        Category = TweakCategory.Fps,
        Tab = TweakTab.HardwareGpu,
        Name = "Optimisations for windowed games on",
        ShortDescription = "Windowed and borderless DirectX 10 and 11 games get the same low latency as fullscreen ones.",
        Details = new TweakDetails(
            "Settings › System › Display › Graphics › Optimisations for windowed games on: " +
            "HKCU\\Software\\Microsoft\\DirectX\\UserGpuPreferences › DirectXUserGlobalSettings › SwapEffectUpgradeEnable=1. " +
            "Your other graphics settings in that value are kept.",
            "Older DirectX games in a window use a slower way to show frames; this switches them to the flip model.",
            "Switch the tweak off: the entry goes back to what it was.",
            [new SideEffect(SideEffectKind.None, "None known: games pick it up when they start.")],
            "Only DirectX 10 and 11 games in a window or borderless gain; fullscreen and DirectX 12 games already work this way."),
        Impact = Impact.Situational,
        Risk = Risk.Safe,
        Flags = TweakFlags.PerUser | TweakFlags.RequiresWindows11,
        Added = Added,
        Keywords = ["windowed games", "borderless", "flip model", "latency", "DirectX"],
        WhatCanHappen = ["Games pick up the change the next time they start."],
        AppliesWhen = s => s.Os.IsWin11 ? Applicability.Yes : Applicability.No(Loc.T("This setting is only on Windows 11.")),
        Changes = [new RegistryListEntryChange(GpuPreferences, "DirectXUserGlobalSettings", "SwapEffectUpgradeEnable", "1")],
    };

    /// <summary>Settings › Display › Graphics › Variable refresh rate.</summary>
    public static FixedChangeTweak VariableRefreshRate { get; } = new()
    {
        Id = TweakId.Parse("fps.variable-refresh-rate-on"),
        Source = new TweakSource(Confidence.Documented, "Off.",
            ["https://support.microsoft.com/en-us/windows/variable-refresh-rate-for-games-in-windows-5b30bd0e-ba8f-4e4b-b4e1-8e29d8eb8c0e"],
            "Windows 10 (1903+) and 11"),
        Category = TweakCategory.Fps,
        Tab = TweakTab.HardwareGpu,
        Name = "Variable refresh rate on",
        ShortDescription = "Lets G-SYNC and FreeSync work in DirectX 11 games that don't support them themselves.",
        Details = new TweakDetails(
            "Settings › System › Display › Graphics › Variable refresh rate on: " +
            "HKCU\\Software\\Microsoft\\DirectX\\UserGpuPreferences › DirectXUserGlobalSettings › VRROptimizeEnable=1. " +
            "Your other graphics settings in that value are kept.",
            "With a G-SYNC or FreeSync monitor, frames show as soon as they're ready, without tearing.",
            "Switch the tweak off: the entry goes back to what it was.",
            [new SideEffect(SideEffectKind.None, "None known: games pick it up when they start.")],
            "Only helps with a variable refresh rate monitor that's turned on in your graphics driver."),
        Impact = Impact.Situational,
        Risk = Risk.Safe,
        Flags = TweakFlags.PerUser,
        Added = Added,
        Keywords = ["variable refresh rate", "VRR", "G-SYNC", "FreeSync", "tearing"],
        WhatCanHappen = ["Games pick up the change the next time they start."],
        Changes = [new RegistryListEntryChange(GpuPreferences, "DirectXUserGlobalSettings", "VRROptimizeEnable", "1")],
    };

    /// <summary>NVIDIA's Preferred refresh rate → Highest available, globally.</summary>
    public static NvidiaGlobalSettingTweak NvidiaHighestRefreshRate { get; } = new()
    {
        Id = TweakId.Parse("hw.nvidia-highest-refresh-rate"),
        Source = new TweakSource(Confidence.Documented, "Application-controlled.",
            ["https://github.com/NVIDIA/nvapi/blob/main/NvApiDriverSettings.h"], "Windows 10 and 11 with an NVIDIA graphics card"),
        Category = TweakCategory.General,
        Tab = TweakTab.HardwareGpu,
        Name = "NVIDIA: highest refresh rate",
        ShortDescription = "Fullscreen games run at your monitor's highest refresh rate, even when they ask for less.",
        Details = new TweakDetails(
            "NVIDIA Control Panel › Manage 3D settings › Global › Preferred refresh rate → Highest available, through the driver's own settings API.",
            "Some games start fullscreen at 60 Hz on a faster monitor.",
            "Switch the tweak off: the setting goes back to what it was.",
            [new SideEffect(SideEffectKind.None, "None known.")],
            "Games that already pick your monitor's highest rate don't change."),
        Impact = Impact.Situational,
        Risk = Risk.Safe,
        Warnings = TweakWarnings.RedoAfterDriverUpdate,
        Added = Added,
        Keywords = ["NVIDIA", "refresh rate", "Hz", "fullscreen", "monitor"],
        WhatCanHappen = ["Fullscreen games run at your monitor's highest refresh rate."],
        AppliesWhen = NvidiaDriverKeyTweak.NeedsNvidia,
        NoChangesReason = "NVIDIA's settings couldn't be reached: install NVIDIA's driver first.",
        SettingId = NvidiaSettingIds.PreferredRefreshRate,
        SettingValue = NvidiaSettingIds.PreferredRefreshRateHighest,
        SettingName = "Preferred refresh rate",
    };

    /// <summary>
    /// Every tweak in this class but GamePotatoGraphics, which the catalog lists on its own after
    /// these.
    /// </summary>
    public static IReadOnlyList<ITweak> All { get; } =
    [
        ProfilePreset,
        FortnitePotatoGraphics,
        NvidiaHdAudioOff,
        NvidiaCrashReportsOff,
        GpuForceP0,
        NvidiaHdcpOff,
        NvidiaEccOff,
        WindowedGameOptimisations,
        VariableRefreshRate,
        NvidiaHighestRefreshRate,
    ];

    /// <summary>
    /// The GPU tab's tips for this PC, in English: the page translates them when it shows them.
    /// </summary>
    public static IReadOnlyList<string> Tips(SystemInfo system)
    {
        // A null system fails here with ArgumentNullException, before any tip is built, instead of
        // with a NullReferenceException at the first property read below.
        ArgumentNullException.ThrowIfNull(system);
        // The general tip always comes first, so the result is never empty. The two checks below
        // split on IsLaptopLike, so at most one of them adds a tip, giving one or two entries. For
        // example, a desktop with one physical discrete GPU gets 2 tips. A laptop with two
        // physical GPUs gets 2, whether or not either is discrete. A laptop with one physical GPU
        // plus non-physical adapters gets only this one.
        var tips = new List<string> { "Most graphics settings belong in each game: lower shadows and effects first for more FPS." };
        // A graphics card in a desktop only helps when the monitor is plugged into it.
        if (!system.IsLaptopLike && system.Gpus.Any(g => g.IsPhysical && g.IsDiscrete))
            tips.Add("Plug your monitor into the graphics card, not into the motherboard.");
        // A laptop with two graphics chips may run a game on the weaker one.
        if (system.IsLaptopLike && system.Gpus.Count(g => g.IsPhysical) > 1)
            tips.Add("Make sure games use the dedicated graphics card: Settings › System › Display › Graphics.");
        // Every call returns a new list built from the SystemInfo given, so nothing is cached or
        // shared between calls.
        return tips;
    }

    /// <summary>The Potato graphics tab's tips, in English like <see cref="Tips"/>.</summary>
    public static IReadOnlyList<string> PotatoTips() =>
    [
        "Start the game again after turning potato graphics on or off: the driver reads its settings when the game starts.",
        "Set the game's own texture quality low too for the most FPS.",
        "Still blurry after turning it off? Back to normal removes potato settings set by other tools too.",
    ];
}
