using GarteVia.App.Services;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Ai;
using GarteVia.Core.Crosshair;
using GarteVia.Core.Engine;
using GarteVia.Core.Journal;
using GarteVia.Core.Licensing;
using GarteVia.Core.Resources;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;
using GarteVia.Platform.Ai;
using GarteVia.Platform.Apps;
using GarteVia.Platform.Engine;
using GarteVia.Platform.Files;
using GarteVia.Platform.Hardware;
using GarteVia.Platform.Logging;
using GarteVia.Platform.Monitoring;
using GarteVia.Platform.Network;
using GarteVia.Platform.Processes;
using GarteVia.Platform.Registry;
using GarteVia.Platform.Resources;
using GarteVia.Platform.Scripting;
using GarteVia.Platform.Startup;
using GarteVia.Platform.Storage;
using GarteVia.Platform.Timing;
using GarteVia.Presentation;
using GarteVia.Presentation.Services;
using Wpf.Ui;

namespace GarteVia.App;

internal static partial class GuiHost
{
    /// <summary>Builds the engine over this PC and every service the pages use, then the shell;
    /// on the UI thread, once the facts are read.</summary>
    private static ShellViewModel Compose(MainWindow window, IThemeService theme, LiveSystemSnapshot system, TimeProvider time)
    {
        // Per-user folders and settings belong to whoever is signed in, also when another
        // administrator's account elevated this process.
        var mismatch = system.Current!.Session.UserMismatch;
        var folders = new KnownFolders(mismatch);
        var paths = new AppPaths(folders);
        var store = new AppDataStore(paths);
        var log = new FileEngineLog(paths, time);
        var licence = LicenceService.ForThisBuild(store, paths, time, log);
        var dialogs = new WpfDialogPresenter(() => window.DialogHostControl, window.Dispatcher);
        var runner = new PowerShellRunner();
        var registry = new RegistryReader(mismatch);
        var resolver = new HostResolver();
        var udp = new UdpExchange();
        var restorePoints = new RestorePointService();
        var session = system.Facts.Session;

        var (reader, writer) = EngineFiles.Connect(paths);
        var engine = new TweakEngine(new EngineDependencies(TweakCatalog.All, () => system.Current!, reader, writer,
            new JournalStore(store, paths, time), new EngineLock(), new UiConfirmationService(dialogs), restorePoints, licence,
            new BootTimeProvider(), time, session.InteractiveUserSid ?? session.ProcessUserSid, log,
            DataDirectory: new DataDirectory(paths, time), DnsChecks: new NetworkDnsChecks(udp, resolver, time),
            Servicing: new RegistryServicingState(registry, WindowsInstaller.IsBusy), BitLocker: new BitLocker(), Restarter: new Restarter()));

        var snackbar = new SnackbarService();
        snackbar.SetSnackbarPresenter(window.SnackbarPresenterControl);
        var timer = new WindowsTimer();
        var games = new GameActivityMonitor(reader);
        games.Start();
        var images = new CrosshairImageStore(store, paths);
        Controls.CrosshairCanvas.Images = images;
        CleanUpCrosshairImages(new SettingsStore(store, paths), images);
        var downloader = new HttpDownloader();
        var user = system.Current.Session.InteractiveUserName;

        var services = new GuiServices(new WpfToastService(snackbar, window.Dispatcher), theme, new WpfFileSaver(), new WpfShellActions(paths),
            system, store, paths, time, licence, new Pinger(), resolver, udp, Actions(mismatch, time, system), new StartupFiles(), folders,
            FilePicker: new WpfFilePicker(), Timer: timer, SleepProbe: timer, Tray: new TrayHoldControl(),
            ExePath: () => Environment.ProcessPath!, Dialogs: dialogs, RestorePointCatalog: restorePoints,
            Downloads: new OfficialDownloads(downloader, new SignatureVerifier(), new DownloadFolder(mismatch)),
            LoadGenerator: new LoadGenerator(), Hardware: new HardwareDetailsReader(registry), Firmware: new FirmwareRestarter(),
            RunningApps: new RunningApps(), Usage: new SystemUsage(), Drives: new DriveTools(runner, time),
            AppPackages: new AppPackages(runner), Autoruns: new AutorunSources(runner),
            UserFirstName: user is { Length: > 0 } ? UserFirstName.Read(user) : null,
            Games: games, Window: new WpfWindowActivity(window), Ai: new AiClient(AiConfig.Current),
            Updates: UpdateSources(paths, time), UpdateHost: new WpfUpdateHost(window), Log: log,
            Mouse: new RawMouseProbe(), BootTimes: new BootTimeReader(), Frames: new PresentMonCapture(paths, downloader),
            ProcessUsage: new ProcessUsage(), Thermals: new ThermalProbe(), Pictures: new WpfResultPictures(),
            Hotkey: new WpfHotkeyHost(window), Crosshair: new WpfCrosshairOverlay(window), CrosshairImages: images,
            CrosshairTray: new CrosshairTrayLink(log), SeasonTime: GuiArgs.SeasonTime);

        return GuiComposition.Build(engine, services);
    }
}
