using GarteVia.Core.Abstractions;
using GarteVia.Core.Actions;
using GarteVia.Core.Crosshair;
using GarteVia.Core.Debloat;
using GarteVia.Core.Engine;
using GarteVia.Core.Games;
using GarteVia.Core.GameBoost;
using GarteVia.Core.Machine;
using GarteVia.Core.Monitoring;
using GarteVia.Core.Measure;
using GarteVia.Core.NetworkTests;
using GarteVia.Core.Profiles;
using GarteVia.Core.Licensing;
using GarteVia.Core.Localization;
using GarteVia.Core.Startup;
using GarteVia.Core.Timing;
using GarteVia.Core.Updates;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Cards;
using GarteVia.Presentation.Pages;
using GarteVia.Presentation.QuickOptimise;
using GarteVia.Presentation.Services;
using GarteVia.Presentation.Updates;
using GarteVia.Presentation.Upgrade;

namespace GarteVia.Presentation;

/// <summary>
/// Builds the shell — every page of the app and the tweak cards behind them, plus the
/// settings, updates, licence, background work, and the things that wire the pages to
/// each other.
/// </summary>
public static class GuiComposition
{
    /// <summary>Runs the update check, and ignores anything it throws apart from being out of memory.</summary>
    private static async Task RunUpdatesAsync(UpdateViewModel updates, IEngineLog log)
    {
        // The update check is fire-and-forget from start-up, so anything thrown here would
        // otherwise go unobserved.
        try
        {
            await updates.StartAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Only the type name and message are logged; the stack is dropped.
            log.Warn("Update check stopped: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>The DNS servers currently set on the active adapter — what the DNS test starts from. Nothing when there's no active adapter or no DNS state for it.</summary>
    private static IReadOnlyList<string> CurrentDnsServers(TweakEngine engine, ISystemSnapshot system)
    {
        var adapter = system.Current.Network?.Active;
        // Only the IPv4 DNS servers are read, so an adapter with IPv6-only DNS yields an empty
        // list.
        var dns = adapter is null ? null : engine.Machine.Dns.Read(adapter.InterfaceGuid, DnsFamily.IPv4);
        // Empty rather than null, so the DNS test always starts from a list.
        return dns?.Servers ?? [];
    }

    /// <summary>
    /// Everything here is built once, in dependency order: shared objects (settings, runner,
    /// presenter, cards) come first because most pages take them, and the cross-wiring between
    /// pages and the shell is set up only after the shell exists.
    /// </summary>
    public static ShellViewModel Build(TweakEngine engine, GuiServices s)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(s);
        // One settings store shared by every page, so a change on one page is what the others
        // load.
        var settings = new SettingsStore(s.Store, s.Paths);
        var runner = new OperationRunner();
        var presenter = new ResultPresenter(s.Toasts);
        var extremeSetting = new ExtremeTweaksSetting(settings, engine);
        var experimentalSetting = new ExperimentalTweaksSetting(settings);
        // The card store is shared by nearly every page below, so a tweak applied on one page
        // shows as applied on all of them.
        var cards = new TweakCardStore(engine, s.System, runner, s.Licence, presenter, extremeSetting, experimentalSetting)
        {
            CheckOnlyWhatIsShown = s.CheckOnlyWhatIsShown,
            Pause = new BackgroundPause(s.Games),
            Time = s.Time,
        };
        var extremeGuide = new ExtremeGuideViewModel(extremeSetting);
        var weekly = new WeeklyClean(cards, settings, s.Actions.Cleaner, s.Time, s.Games);
        // Null when there are no update sources.
        var updates = s.Updates is { } updateSources
            ? new UpdateViewModel(updateSources, new(s.Store, s.Paths, updateSources.IsTest), s.Paths,
                () => settings.Load() is { CheckForUpdates: true, EulaAccepted: true }, s.Log ?? NullEngineLog.Instance,
                s.Time, cards.Pause, s.UpdateHost, s.Shell)
            { Changes = runner } : null;
        // The timer tools' heartbeat and the page that works it. There's no heartbeat
        // without a timer, and no page either — there's nothing to offer without one.
        var timerHold = s.Timer is { } timerResolution ? new TimerHold(timerResolution) : null;
        // Needs both the timer and the sleep probe; timerHold is non-null whenever s.Timer is, so
        // the null-forgiving uses here hold.
        var timerTools = s.Timer is null || s.SleepProbe is null
            ? null : new TimerToolsViewModel(s.Timer, s.SleepProbe, timerHold!, new(s.Store, s.Paths),
                        s.Time, s.System.Current)
                   { Mode = new(cards, engine, timerHold!, s.Timer, s.SleepProbe, s.System.Current,
                        s.ExePath ?? (() => null), s.Tray) };
        // One ping table, used by both the dashboard and the Network page's diagnostic.
        var pingTest = new PingTestViewModel(new(s.Pinger, s.Resolver, s.Time, s.PingInterval),
            new(s.Store, s.Paths), settings, s.System, s.Time);
        var hardware = new HardwareDetailsCache(s.Hardware);
        // One driver-change view, shared by the Hardware and Advanced pages.
        var driverChange = new DriverChangeViewModel(engine, cards, s.System);
        var profiles = new ProfilesViewModel(engine, s.System, cards,
            new(s.Store, s.Paths), s.Toasts, s.Time, s.Shell);
        // Prepared here and loaded in the background at startup.
        var quickRecord = new QuickOptimiseRecord(new(s.Store, s.Paths), s.Time);
        var gameBoost = new GameBoostViewModel(engine, cards, s.RunningApps, new(s.Store, s.Paths), timerHold,
            s.Folders.Windows.Value, s.Time, s.BoostCloseWait, s.FilePicker)
        {
            PrePlay = new PrePlayViewModel(engine, cards, s.System, s.ProcessUsage, s.OnBattery),
            Thermals = s.Thermals,
            Processes = s.ProcessUsage,
        };
        var bootTimes = s.BootTimes is null ? null : new BootTimeViewModel(s.BootTimes, engine, s.Time);
        var crosshair = new CrosshairViewModel(settings, cards, s.Crosshair)
        {
            Images = s.CrosshairImages ?? new CrosshairImageStore(s.Store, s.Paths),
            Files = s.FilePicker,
            Saver = s.Saver,
            Shell = s.Shell,
            Toasts = s.Toasts,
            Dialogs = s.Dialogs,
            Games = s.Games,
            InstalledGames = () =>
            {
                var choices = new List<CrosshairGameChoice>();
                // Scanned each time the list is asked for, so games installed while the app runs
                // show up.
                choices.AddRange(GameLibrary.Find(engine.Machine).Select(g => new CrosshairGameChoice(g.Name, g.Programs)));
                return choices;
            },
        };
        // The seasonal card counts as in front only while the window is active and not minimised.
        var window = s.Window;
        var christmas = new ChristmasViewModel(new(settings), s.Licence, Pricing.Current,
            s.SeasonTime ?? s.Time, s.Shell,
            new SeasonGreetingMemory(s.Store, SeasonGreetingMemory.FileFor(s.Paths,
                test: s.SeasonTime is not null)))
        { InFront = window is null ? null : () => window.IsActive && !window.IsMinimized };
        var pages = new List<PageViewModel>();
        pages.Add(new DashboardViewModel(s.System, cards, engine, s.Licence)
        {
            Christmas = christmas,
            PingTest = pingTest,
            Settings = settings,
            Shell = s.Shell,
            Usage = s.Usage,
            Changelog = WhatsNew.Embedded(),
            UserFirstName = s.UserFirstName,
            Profiles = profiles,
            Window = s.Window,
            QuickRecord = quickRecord,
            Time = s.Time,
            BootTime = bootTimes,
            RestorePoints = s.RestorePointCatalog,
            Busy = s.ProcessUsage is { } processUsage
                ? new BusyProgramsViewModel(processUsage, s.RunningApps, () =>
                    [.. from i in StartupApps.List(engine.Machine, s.StartupFiles, s.Folders, s.System.Current.Session.UserMismatch)
                        where i.State is StartupState.Enabled
                        select i.Command ?? i.Name], s.Time, Environment.ProcessorCount, s.Folders.Windows.Value)
                { Toasts = s.Toasts } : null,
        });
        pages.Add(TweakPages.General(cards, new(engine, cards, s.System, s.StartupFiles, s.Folders, s.Time),
            new(engine, s.System), PresetGroups.PowerPlans(cards, engine)));
        pages.Add(TweakPages.Hardware(cards, s.System.Current, hardware, s.System, driverChange,
            s.Drives is null ? null : new OptimiseDrivesViewModel(cards, s.Drives, new(s.Store, s.Paths), s.Time),
            PresetGroups.UsbInput(cards, engine), PresetGroups.NvidiaProfiles(cards, engine, s.System.Current.IsLaptopLike),
            new CleanDriverInstallViewModel(s.Shell), new DriverAdviceViewModel(s.System, s.Shell, s.Time),
            s.Mouse is null ? null : new MousePollingViewModel(s.Mouse, s.Time),
            new PotatoGamesViewModel(cards, engine, s.FilePicker)));
        pages.Add(new BiosGuideViewModel(hardware, s.System, s.Firmware, s.Dialogs, s.Time));
        pages.Add(TweakPages.Advanced(cards, timerTools, extremeGuide, new MsiModeViewModel(engine.Machine.Registry), driverChange));
        pages.Add(TweakPages.Network(cards, s.System.Current, pingTest,
            new DnsTestViewModel(new DnsBenchmark(s.Udp, s.Time), () => CurrentDnsServers(engine, s.System)),
            new NetworkPriorityViewModel(cards, engine, s.FilePicker),
            new AdapterTunerViewModel(cards, engine, s.System),
            new BufferbloatViewModel(s.Pinger, s.LoadGenerator, s.Time, s.PingInterval, s.Shell),
            PresetGroups.AdapterPresets(cards, engine, s.System)));
        pages.Add(new MyGamesViewModel(engine, s.System, new(s.Store, s.Paths), settings, new(s.Store, s.Paths), s.Time));
        pages.Add(new FpsLimiterViewModel(engine, cards, s.System, s.FilePicker));
        pages.Add(crosshair);
        // The Measure page exists only when a frame source is present.
        pages.AddRange(s.Frames is null ? [] : new PageViewModel[]
        {
            new MeasureViewModel(s.Frames, new(s.Store, s.Paths), s.RunningApps, s.Games, s.Time)
            {
                Thermals = s.Thermals,
                Pictures = s.Pictures,
                Toasts = s.Toasts,
                Shell = s.Shell,
                Hotkey = s.Hotkey,
                Settings = settings,
                Processes = s.ProcessUsage,
                // This PC's name: its CPU and gaming GPU, each without its tail.
                PcName = () => string.Join(" · ", new[] { s.System.Current.Cpu.Name, DeviceNames.GamingGpu(s.System.Current.Gpus)?.Name }
                    .Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => DeviceNames.WithoutTail(n!))),
            },
        });
        pages.Add(gameBoost);
        pages.Add(new GameSettingsViewModel(engine, cards, s.System)
        {
            Settings = settings,
            Launch = new(s.Shell, s.Toasts),
        });
        pages.Add(new AskAiViewModel(cards, s.System, s.Ai, settings, s.Licence, s.Time));
        pages.Add(TweakPages.Debloat(cards, new CleanerViewModel(engine, cards, s.Actions.Cleaner, settings, s.Time) { Weekly = weekly },
            s.AppPackages is null ? null : new UninstallAppsViewModel(cards, s.AppPackages,
                new RemovedAppsStore(s.Store, s.Paths), s.Shell, s.Time),
            new AutorunsViewModel(engine, cards, s.System, s.StartupFiles, s.Folders, s.Autoruns, s.Shell, s.Time),
            new ServicesPresetsViewModel(cards, engine, s.System.Current),
            new UninstallProgramsViewModel(cards, engine, s.Shell, s.Dialogs)));
        pages.Add(new StartupAppsViewModel(engine, cards, s.System, s.StartupFiles, s.Folders, s.Time) { BootTime = bootTimes });
        pages.Add(new ResourcesViewModel(s.Shell, s.Downloads));
        pages.Add(profiles);
        pages.Add(new BackupsViewModel(engine, cards, s.Saver, s.Toasts, timerHold, s.Tray, s.RestorePointCatalog, s.Dialogs,
            new NetworkRepairViewModel(cards, s.Actions.NetworkRepair, s.Actions.WinsockReset)));
        pages.Add(new SettingsViewModel(settings, s.Theme, s.Shell, s.Licence, extremeSetting, s.Dialogs)
        {
            Updates = updates,
            Experimental = experimentalSetting,
            Languages = AppLanguages.Offered,
            Extras = new SettingsExtras(cards, s.System, s.Saver, s.Store, s.Paths,
                s.Time, s.ExePath ?? (() => null)),
            Christmas = christmas,
        });
        pages.Add(new SmartDetectionViewModel(s.System, cards, engine, hardware, settings, s.Time));
        pages.Add(new AboutViewModel(s.Shell));
        // Fixed from here on; the shell and the lookups below all work from this array.
        var pageArray = pages.ToArray();
        // Resolved only after the page array is built, since the crosshair page is made before the
        // settings page exists. Single() throws unless exactly one settings page was added above.
        crosshair.StartupSettings = pageArray.OfType<SettingsViewModel>().Single();
        var onboarding = new OnboardingViewModel(settings, s.Time, s.Shell);
        var quickOptimise = new QuickOptimiseViewModel(engine, cards, s.System, s.Drives)
        { Record = quickRecord };
        // The EULA state is read once, here; a change later doesn't reach this argument.
        var shell = new ShellViewModel(s.System, cards, runner, presenter, onboarding, pageArray, settings.Load().EulaAccepted, engine, settings)
        {
            Dialogs = s.Dialogs,
            GameBoost = gameBoost,
            UpgradeScreen = new(s.Licence, s.Shell),
            QuickOptimiseScreen = quickOptimise,
            UpdateScreen = updates,
            ChangedBack = new(engine, cards, settings, s.System, s.Time),
            WeeklyClean = weekly,
            DriverNotice = new(s.System, settings, s.Time),
            PlanEnd = s.Dialogs is null ? null : new(s.Licence, engine, cards, s.Dialogs, s.Time),
            Christmas = christmas,
        };
        // The seasonal greeting uses the dashboard's first name, and greets only while this
        // window is the main one, in front, and no game is running.
        var home = pageArray.OfType<DashboardViewModel>().Single();
        // Read through a delegate so the name is taken when the greeting fires, not when it's
        // wired.
        christmas.FirstName = () => home.FirstNameForGreeting;
        // A missing window check counts as in front, and a missing games service counts as no game
        // running, so neither absence blocks the greeting.
        christmas.CanGreet = () => shell.IsMain && (christmas.InFront?.Invoke() ?? true) && s.Games?.RunningGame == null;
        // Cancelled from ShuttingDown; the watcher started in startup work gets this token, so it
        // ends with the shell.
        var christmasStop = new CancellationTokenSource();   // Stops the seasonal card's watcher when the shell shuts down
        shell.ShuttingDown += (_, _) => christmasStop.Cancel();
        // Tick runs once before Start so the seasonal card has its state on first show rather than
        // waiting for the watcher's first pass.
        shell.StartupWork.Add(() => { christmas.Tick(); christmas.Start(christmasStop.Token); return Task.CompletedTask; });
        // Wired after the shell exists, since the upgrade screen lives on the shell.
        if (shell.PlanEnd is { } planEnd)
            planEnd.OpenUpgrade = tier => shell.OpenUpgrade(tier);
        // Backup entries that changed nothing are closed in the background, with a timeout;
        // a failure is logged and doesn't stop start-up.
        shell.StartupWork.Add(async () =>
        {
            // Only out-of-memory escapes; any other failure or timeout is written to the
            // performance log so the remaining startup work still runs.
            try { await Background.RunAsync("Closing backup entries that changed nothing", engine.CloseUnchangedEntries,
                    Background.ReadTimeout); } catch (Exception ex) when (ex is not OutOfMemoryException)
            { PerformanceLog.Write($"Start-up: the backups' open entries weren't checked ({ex.GetType().Name}: {ex.Message})."); }
        });
        // Both the cards and quick optimise route their settings links through the same shell
        // call.
        cards.SettingsRequested += (_, link) => s.Shell.OpenSettingsPage(link);
        if (updates is not null)
        {
            // Update prompts are shown only while this window is the main one.
            updates.CanAsk = () => shell.IsMain;
            // Checked when the app opens without being waited on; anything it throws
            // goes to the log.
            shell.StartupWork.Add(() =>
            {
                // Discarded on purpose so start-up doesn't wait on the network; RunUpdatesAsync
                // catches and logs everything but out-of-memory, so the dropped task never carries
                // an unobserved failure.
                _ = RunUpdatesAsync(updates, s.Log ?? NullEngineLog.Instance);
                return Task.CompletedTask;
            });
        }
        quickOptimise.SettingsRequested += (_, link) => s.Shell.OpenSettingsPage(link);
        // The stored record is read in the background; the page puts it on screen
        // when it opens.
        shell.StartupWork.Add(() => quickRecord.LoadAsync(engine.TweaksWithUndo,
            () => QuickOptimisePlanner.Plan(new(s.System.Current, engine.Tweaks, cards.Plan))));
        // Stored wallpapers are put back on disk in the background, with a timeout so
        // this can never hold start-up up.
        shell.StartupWork.Add(() => Background.RunAsync("Preparing wallpapers", () => WallpaperFiles.EnsureOnDisk(s.Store, s.Paths),
            Background.ReadTimeout));
        // Passed as a method group; it runs with the rest of the startup work, not now.
        shell.StartupWork.Add(gameBoost.StartWatchingAsync);
        // With no timer, there's no heartbeat to release — closing then has nothing
        // to drop, and the timer tools aren't offered at all.
        if (timerHold is not null)
            shell.ShuttingDown += (_, _) => timerHold.Dispose();
        shell.ShuttingDown += (_, _) =>
        {
            // Read before Shutdown, which could otherwise change what this reports, so the
            // hand-off decision reflects the state the user left.
            var keepsRunning = crosshair.KeepsRunningAfterClose;
            crosshair.Shutdown();
            // Handed off after Shutdown so the page's own resources are released before the tray
            // takes over.
            if (keepsRunning) s.CrosshairTray?.HandOff();   // The crosshair stays up once the app closes
        };
        // Put back on screen during composition, not as startup work, so the saved crosshair is up
        // before the window opens.
        crosshair.Restore();
        // The shortcut is a system-wide registration, so it has to come back up
        // here — the hotkey page isn't reopened just because the app was relaunched.
        shell.Pages.OfType<MeasureViewModel>().FirstOrDefault()?.RestoreHotkey();
        return shell;
    }
}
