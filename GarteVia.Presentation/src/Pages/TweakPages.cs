using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Core.Localization;
using GarteVia.Presentation.Cards;
using GarteVia.Presentation.Services;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// Which cards a page holds for each machine.
/// </summary>
public static class TweakPages
{
    /// <param name="tab">The tab in the catalog its tweaks carry.</param>
    private static TweakTabViewModel Tab(
        TweakTab tab,
        string? intro = null,
        IReadOnlyList<object>? extras = null,
        IReadOnlyList<string>? tips = null,
        IReadOnlyList<CardSection>? sections = null,
        IReadOnlyList<ToolSection>? below = null,
        IReadOnlyList<object>? toolbar = null)
        => new(tab.ToString(), Loc.T(TweakTabs.Display(tab)), tab,
               intro, extras, tips, false, null, sections, below, toolbar);

    /// <summary>The tips a tab offers, in the current language. They are keyed untranslated.</summary>
    private static IReadOnlyList<string> Shown(IEnumerable<string> tips)
        => [.. tips.Select(Loc.T)];

    /// <summary>
    /// The plan picker and presets are optional; when absent, the Apps and Power Plans tabs show no
    /// extras.
    /// </summary>
    public static TweakPageViewModel General(
        TweakCardStore cards,
        AppsViewModel? apps = null,
        PowerPlanInfoViewModel? plan = null,
        PresetGroupViewModel? plans = null)
    {
        // The same intro serves the Core tab and its Core section.
        var intro = Loc.T("Game-related Windows settings, background work and Windows features you may not need.");
        // The Core tab also carries a Power section, so power tweaks show alongside the core ones
        // on the first tab.
        return new TweakPageViewModel(cards, "general", Loc.T("General"), "monitor-cog",
            Loc.T("Windows settings for speed, privacy and fewer distractions."),
            tabs:
            [
                Tab(TweakTab.GeneralCore, intro, sections:
                [
                    new CardSection(Loc.T("Core"), TweakTab.GeneralCore, intro),
                    new CardSection(Loc.T("Power"), TweakTab.GeneralPower,
                        Loc.T("Sleep, hibernation and device power saving. Most use a little more power.")),
                ]),
                Tab(TweakTab.GeneralPrivacy, Loc.T("Less data sent to Microsoft, and fewer AI features.")),
                Tab(TweakTab.GeneralQualityOfLife, Loc.T("Make Windows quieter and snappier to use.")),
                Tab(TweakTab.GeneralApps,
                    Loc.T("Your installed apps: stop them starting with Windows or running in the background. Only apps on this PC are shown."),
                    apps is null ? [] : [apps]),
                Tab(TweakTab.GeneralPowerPlan,
                    Loc.T("How hard the PC works when it could be saving power. Only one plan is active at a time."),
                    // The named presets first, then the individual settings.
                    [.. plans is null ? Array.Empty<object>() : [plans], .. plan is null ? Array.Empty<object>() : [plan]],
                    // The presets' own switches are hidden from the full
                    // power settings.
                    sections:
                    [
                        new CardSection(Loc.T("More power settings"), TweakTab.GeneralPowerPlan)
                        {
                            // Only the presets' member tweaks are hidden; with no presets the set
                            // is empty and every power setting shows in this section.
                            Hidden = plans is null ? new HashSet<TweakId>() : PresetGroups.Members(plans),
                        },
                    ]),
            ]);
    }

    /// <summary>
    /// The panel of your hardware. <paramref name="system"/> decides which
    /// cards show.
    /// </summary>
    /// <param name="details">
    /// Several details for each part you have, shown in the hardware panels.
    /// Without it the page has only its cards.
    /// </param>
    /// <param name="usb">
    /// The USB controller preset, shown in the Input tab's Advanced section.
    /// Its tweaks are hidden from the Input cards.
    /// </param>
    /// <param name="nvidia">
    /// The NVIDIA drivers card. Dropped when there is no physical NVIDIA card.
    /// </param>
    /// <param name="cleanInstall">
    /// The DDU download, which sits with the drivers. Dropped when there is
    /// no physical NVIDIA card.
    /// </param>
    /// <param name="driverAdvice">
    /// The driver advice card, shown only when it has rows.
    /// </param>
    /// <param name="mousePolling">
    /// The mouse polling picker at the top of the Input tab.
    /// </param>
    /// <param name="potatoGames">
    /// The per-game potato options on the potato graphics tab. Dropped when
    /// there is no physical NVIDIA card.
    /// </param>
    public static TweakPageViewModel Hardware(
        TweakCardStore cards, SystemInfo system, HardwareDetailsCache? details = null, ISystemSnapshot? snapshot = null, DriverChangeViewModel? driverChange = null, OptimiseDrivesViewModel? drives = null, PresetGroupViewModel? usb = null, PresetGroupViewModel? nvidia = null, CleanDriverInstallViewModel? cleanInstall = null, DriverAdviceViewModel? driverAdvice = null, MousePollingViewModel? mousePolling = null, PotatoGamesViewModel? potatoGames = null)
    {
        // System is read for the NVIDIA check, the laptop check, the GPU picker and the tips, so
        // it must not be null.
        ArgumentNullException.ThrowIfNull(system);

        // The NVIDIA cards show only with a physical NVIDIA card.
        var hasNvidia = system.Gpus.Any(g => g.Vendor is GpuVendor.Nvidia && g.IsPhysical);
        // Dropping these here rather than at each use means every later check (the DDU tip id, the
        // drivers card, the potato tools) sees null and leaves them out. A machine with only a
        // virtual or non-physical NVIDIA adapter counts as having none.
        if (!hasNvidia)
        {
            // Nulling the NVIDIA preset also empties the GPU section's hidden set, so its tweaks
            // show in the ordinary section.
            nvidia = null;
            cleanInstall = null;
            // The potato tab's tools are left out below without an NVIDIA card anyway; nulling
            // this keeps the state consistent.
            potatoGames = null;
        }

        // The EXPO/XMP guide is shown on desktops only.
        MemoryProfileGuideViewModel? memoryGuide = system.IsLaptopLike
            ? null : new MemoryProfileGuideViewModel();

        // Returns no panel unless both details and snapshot are given, so a page built without
        // them shows only its cards. Each panel is told which tips and guides another card on the
        // page already gives, so they aren't repeated.
        ToolSection[] Info(string title, HardwarePanelKind kind) => details is null || snapshot is null
            ? []
            : [new ToolSection(title, new HardwareInfoViewModel(kind, details, snapshot)
            {
                // The clean-install card already gives the DDU tip.
                TipsShownElsewhere = kind is HardwarePanelKind.Gpu
                    ? Ids(cleanInstall is null ? null : "ddu")
                    : Ids(),
                // The EXPO and XMP guide already covers memory profiles.
                GuidesShownElsewhere = kind is HardwarePanelKind.Ram
                    ? Ids(memoryGuide is null ? null : "expo")
                    : Ids(),
            })];

        // Used for both the tab intro and its section intro.
        var drivers = Loc.T("Most graphics settings belong in each game; these are the few set for the whole PC. Driver tweaks need redoing after a clean driver install.");
        var input = Loc.T("Mouse, keyboard and USB devices: consistent aim, and devices that stay connected.");
        // OfType drops the nulls, so the card order stays driver change, advice, clean install,
        // NVIDIA and absent items leave no gap. Advice with no rows is turned into null first so
        // it drops out the same way.
        object[] driversCard =
        [
            .. new object?[] { driverChange, driverAdvice is { HasRows: true } ? driverAdvice : null, cleanInstall, nvidia }.OfType<object>(),
        ];
        // The title of the graphics hardware panel below the GPU settings.
        var driverInfo = Loc.T("Your graphics card");

        return new TweakPageViewModel(cards, "hardware", Loc.T("Hardware"), "cpu",
            Loc.T("Settings for your graphics card, processor, memory, devices and drives."),
            tabs:
            [
                Tab(TweakTab.HardwareGpu, drivers, driversCard,
                    Shown(GpuTweaks.Tips(system)), sections: [new CardSection(Loc.T(TweakTabs.Display(TweakTab.HardwareGpu)), TweakTab.HardwareGpu, drivers)
                    {
                        // The NVIDIA preset's tweaks show on its own card.
                        Hidden = MembersOf(nvidia),
                    }], below: Info(driverInfo, HardwarePanelKind.Gpu),
                    toolbar: [.. !system.Gpus.Any()
                        ? []
                        : new[] { new GpuPickerViewModel(system) }]),
                // Without an NVIDIA card the tab has no tools and no tips.
                Tab(TweakTab.HardwarePotato,
                    Loc.T("\"Potato graphics\": blurry, flat textures set in your NVIDIA driver, in Fortnite and the other games you pick. Only those games change, and turning it off puts everything back."),
                    tips: hasNvidia ? Shown(GpuTweaks.PotatoTips()) : [],
                    below: !hasNvidia ? [] :
                    [
                        new ToolSection(Loc.T("Back to normal"), new PotatoBackToNormalViewModel(cards)),
                        .. potatoGames is null ? [] : new[] { new ToolSection(Loc.T("Other games"), potatoGames) },
                    ]),
                Tab(TweakTab.HardwareCpu, Loc.T("How Windows schedules and powers your processor."),
                    below: Info(Loc.T("Your processor"), HardwarePanelKind.Cpu)),
                Tab(TweakTab.HardwareRam,
                    Loc.T("Memory speed is set in the BIOS, not in Windows: this tab shows whether yours runs at its rated speed."),
                    // The EXPO / XMP guide follows the memory details.
                    below: [.. Info(Loc.T("Your memory"), HardwarePanelKind.Ram),
                        .. (memoryGuide is null
                            ? []
                            : new[] { new ToolSection(Loc.T("EXPO and XMP"), memoryGuide) })]),
                Tab(TweakTab.HardwarePeripherals, input, mousePolling is null ? [] : [mousePolling], Shown(InputTweaks.Tips(system)),
                    sections: [new CardSection(Loc.T(TweakTabs.Display(TweakTab.HardwarePeripherals)), TweakTab.HardwarePeripherals, input)
                    {
                        // The USB preset's tweaks show only under Advanced, so they are hidden
                        // here; with no preset the set is empty and all Input tweaks show.
                        Hidden = MembersOf(usb),
                    }],
                    below: usb is null ? [] : [new ToolSection(Loc.T("Advanced"), usb,
                        Loc.T("Per-device USB settings for the devices plugged in with a cable. Each change is checked: if a device stops responding, it's put back."))]),
                Tab(TweakTab.HardwareStorage,
                    Loc.T("Hard drives that keep spinning while plugged in, and TRIM & Defragment for your drives."),
                    // The maintenance panel first, then the drive details.
                    below: [.. drives is null ? [] : new[] { new ToolSection(Loc.T("TRIM & Defragment"), drives) },
                        .. Info(Loc.T("Your drives"), HardwarePanelKind.Storage)],
                    toolbar: [.. drives is null ? [] : new[] { new DrivePickerViewModel(drives) }]),
            ]);
    }

    /// <summary>
    /// Drivers, timer tools, security and experimental settings.
    /// </summary>
    public static TweakPageViewModel Advanced(TweakCardStore cards, TimerToolsViewModel timer, ExtremeGuideViewModel guide, MsiModeViewModel msi, DriverChangeViewModel? driverChange = null)
    {
        // Held in a local so the tab and its one section get the same intro from a single lookup.
        var experimental = ExperimentalIntro;
        return new TweakPageViewModel(cards, "advanced", Loc.T("Advanced"), "flask-conical",
            Loc.T("Timer resolution, MSI mode and experimental settings, for people who measure."),
            tabs:
            [
                Tab(TweakTab.AdvancedMsi, null, [.. driverChange is null ? [] : new[] { driverChange }, msi]),
                Tab(TweakTab.AdvancedTimer,
                    Loc.T("Measure Windows' timer, hold a finer one while you play, or turn on Timer Resolution mode."),
                    [.. timer is null ? [] : new[] { timer }, guide]),
                Tab(TweakTab.AdvancedSecurity, SecurityIntro),
                Tab(TweakTab.AdvancedExperimental, experimental, sections:
                [
                    new CardSection(Loc.T("Experimental (no measured gain)"), TweakTab.AdvancedExperimental, experimental),
                ]),
            ])
        {
            // The timer tools are also kept on the page itself, besides sitting in the Performance
            // tab's extras.
            Timer = timer,
            // Read on demand: the setting can change while the app runs.
            HiddenNotice = () => cards.ExperimentalHidden ? ExperimentalHidden : null,
        };
    }

    /// <summary>The intro of the Security tab.</summary>
    public static string SecurityIntro => Loc.T(
        "Security settings worth checking on a gaming PC. Each one is reversible.");

    /// <summary>
    /// The intro of the Experimental tab and of its card.
    /// </summary>
    public static string ExperimentalIntro => Loc.T(
        "Real Windows settings that nobody has measured making games faster. They aren't counted in the plans' totals, and no profile uses them.");

    /// <summary>
    /// The notice shown on Advanced while experimental tweaks are hidden.
    /// </summary>
    public static string ExperimentalHidden => Loc.T(
        "Experimental tweaks are hidden. Turn them on in Settings.");

    /// <summary>
    /// The cleaner is always placed in its tab and its intro is read, so it must not be null; the
    /// other tools are optional and give an empty tab when absent.
    /// </summary>
    public static TweakPageViewModel Debloat(TweakCardStore cards, CleanerViewModel cleaner, UninstallAppsViewModel? uninstall = null, AutorunsViewModel? autoruns = null, ServicesPresetsViewModel? services = null, UninstallProgramsViewModel? programs = null)
    {
        // Cleaner.Intro is read below, so a null cleaner is rejected here.
        ArgumentNullException.ThrowIfNull(cleaner);
        return new TweakPageViewModel(cards, "debloat", Loc.T("Debloat"), "brush-cleaning",
            Loc.T("Remove what you don't need, and stop what runs in the background."),
            tabs:
            [
                // Its own view rather than cards.
                new TweakTabViewModel("cleaner", Loc.T("System Cleaner"), default,
                    cleaner.Intro, [cleaner], icon: "brush-cleaning"),
                // The services presets as one card.
                new TweakTabViewModel(nameof(TweakTab.DebloatServices),
                    Loc.T(TweakTabs.Display(TweakTab.DebloatServices)),
                    TweakTab.DebloatServices,
                    Loc.T("Turns off Windows services you probably don't use: a Basic preset, or your own pick. Updates, security, networking, Bluetooth, Xbox and audio keep working."),
                    services is null ? null : [services],
                    hidesCards: services is not null),
                new TweakTabViewModel("uninstall", Loc.T("Uninstall"), default,
                    Loc.T("Windows apps you can remove for your account, and reinstall from the Microsoft Store whenever you like."),
                    uninstall is null ? [] : [uninstall], icon: "package-x"),
                new TweakTabViewModel("programs", Loc.T("Programs"), default,
                    Loc.T("Every desktop program installed on this PC. Remove MSI installers in one click, or open any other in Windows' own Installed apps."),
                    programs is null ? [] : [programs], icon: "app-window"),
                new TweakTabViewModel("autoruns", Loc.T("Autoruns"), default,
                    Loc.T("Everything that starts with Windows, with our suggestion for each one."),
                    autoruns is null ? [] : [autoruns], icon: "power"),
            ]);
    }

    /// <summary>
    /// The Wi-Fi notice shows only when network info exists and reports Wi-Fi; a null Network gives
    /// no notice.
    /// </summary>
    public static TweakPageViewModel Network(TweakCardStore cards, SystemInfo system, PingTestViewModel ping, DnsTestViewModel dns, NetworkPriorityViewModel? priority = null, AdapterTunerViewModel? tuner = null, BufferbloatViewModel? bufferbloat = null, PresetGroupViewModel? adapterPresets = null)
    {
        // System is read for the Wi-Fi notice, so it must not be null.
        ArgumentNullException.ThrowIfNull(system);

        // The intro of the adapter settings section inside the tuner tab.
        var adapter = Loc.T("Settings of the adapter your internet goes through. Changing them restarts it: your internet drops for a few seconds.");
        return new TweakPageViewModel(cards, "network", Loc.T("Network"), "router",
            Loc.T("Settings and tests for a steadier connection."),
            tabs:
            [
                Tab(TweakTab.NetworkTweaks, Loc.T("How Windows handles network traffic, and which DNS servers it uses.")),
                new TweakTabViewModel("priority", Loc.T("Network Priority"), default,
                    Loc.T("Mark one game's traffic as high priority on this PC (Moderate, needs a restart)."),
                    priority is null ? [] : [priority], icon: "list-ordered"),
                // The presets first; their tweaks are hidden from the
                // adapter settings below.
                new TweakTabViewModel("tuner", Loc.T("Adapter Tuner"), TweakTab.NetworkAdapter,
                    Loc.T("Presets and settings for the adapter your internet goes through. Changing them restarts it: your internet drops for a few seconds."),
                    [.. new object?[] { adapterPresets, tuner }.OfType<object>()],
                    null, false, "settings-2",
                    [
                        new CardSection(adapterPresets is null ? Loc.T("Adapter settings") : Loc.T("More adapter settings"),
                            TweakTab.NetworkAdapter, adapter)
                        {
                            // With no presets nothing is hidden, and the section title changes
                            // from "More adapter settings" to "Adapter settings" to match.
                            Hidden = MembersOf(adapterPresets),
                        },
                    ]),
                new TweakTabViewModel("bufferbloat", Loc.T("Bufferbloat"), default, null,
                    bufferbloat is null ? [] : [bufferbloat], icon: "waves-horizontal"),
                new TweakTabViewModel("tests", Loc.T("Tests"), default,
                    Loc.T("Measure your ping, jitter and the fastest DNS server from here. Nothing runs until you press Run, and nothing on your PC changes."),
                    [ping, dns], icon: "activity"),
            ],
            banner: Loc.T("Ping depends mostly on distance and your internet provider. These settings only remove delays and spikes your own PC, adapter or Wi-Fi add."),
            advice: system.Network?.IsWifi == true
                ? Loc.T("You're on Wi-Fi, which adds delay spikes and packet loss no setting can remove. A network cable is the biggest single improvement for online games.")
                : null)
        {
            // The tests are also kept on the page itself, besides sitting in the Tests tab's
            // extras.
            PingTest = ping,
            DnsTest = dns,
        };
    }

    /// <summary>
    /// Nulls are skipped, so a caller can pass an id conditionally: Ids(null) and Ids() both give
    /// an empty set, and Ids("ddu") gives a set of one.
    /// </summary>
    internal static HashSet<string> Ids(params string?[] ids)
        => [.. ids.OfType<string>()];

    /// <summary>The tweaks a preset group covers; none without a group.</summary>
    internal static IReadOnlySet<TweakId> MembersOf(PresetGroupViewModel? group)
        => group is null ? new HashSet<TweakId>() : PresetGroups.Members(group);
}
