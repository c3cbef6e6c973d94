/*
 * Starts the WPF application. Start runs on the UI thread: it restores a set-aside data folder,
 * adopts the tray's crosshair changes, loads settings, and applies theme and language. It then
 * shows the main window and installs logging, the freeze watchdog and the error handlers.
 * ComposeAsync then reads this PC's facts on a low-priority worker and resumes on the UI thread to
 * attach and start the shell. Once the shell has started, it tells a previous version that this
 * one is running after an update. The remaining helpers build the one-way actions and the update
 * sources, using developer flags only in developer builds.
 */
using System.Globalization;
using System.Windows.Threading;
using GarteVia.App.Localization;
using GarteVia.App.Services;
using GarteVia.App.Views;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Actions;
using GarteVia.Core.Cleaning;
using GarteVia.Core.Crosshair;
using GarteVia.Core.Engine;
using GarteVia.Core.Localization;
using GarteVia.Core.Resources;
using GarteVia.Core.Scripting;
using GarteVia.Core.SystemModel;
using GarteVia.Core.NetworkTests;
using GarteVia.Core.Updates;
using GarteVia.Platform.Actions;
using GarteVia.Platform.Diagnostics;
using GarteVia.Platform.Files;
using GarteVia.Platform.Logging;
using GarteVia.Platform.Monitoring;
using GarteVia.Platform.Network;
using GarteVia.Platform.Registry;
using GarteVia.Platform.Resources;
using GarteVia.Platform.Scripting;
using GarteVia.Platform.Updates;
using GarteVia.Platform.Hardware;
using GarteVia.Presentation;
using GarteVia.Presentation.Pages;
using GarteVia.Presentation.Services;
using Wpf.Ui.Controls;
using AppSettings = GarteVia.Presentation.Services.AppSettings;

namespace GarteVia.App;

/// <summary>Starts the GUI: settings, theme and language, the main window and its logging,
/// then the shell, composed once this PC's facts have been read off the UI thread.</summary>
internal static partial class GuiHost
{
    public static void Start(System.Windows.Application app)
    {
        // In a developer build started after an update with the fail-start flag, this exits with
        // code 3 before anything else runs, so SignalStarted in ComposeAsync is never reached.
        if (GuiArgs.IsDeveloperBuild && GuiArgs.Current is { DevFailStart: true, AfterUpdateToken: not null })
        {
            app.Shutdown(3);
            return;
        }

        GarteVia.App.Services.CrosshairTrayLink.MarkAppOpen();

        var paths = new AppPaths(new KnownFolders(false));
        // The returned notes are held until the file log exists, and are written only when at
        // least one item was copied back.
        var notes = DataDirectory.CopyBackFromSetAside(paths);

        var data = new AppDataStore(paths);
        var settings = new SettingsStore(data, paths);
        // The crosshair changes the tray saved in its own file are taken over before the settings are read.
        CrosshairTrayChanges.Adopt(settings, data, new AppDataStore(), paths);
        // Loading comes after Adopt, so the settings read here already include the tray's
        // crosshair changes.
        var current = settings.Load();

        var themes = new WpfThemeService();
        themes.Apply(current.Theme);
        themes.ApplyAnimations(current.Animations);

        // A closed language window ends the app with code 0, and the main window is never created.
        if (!UseLanguage(app, settings, current))
        {
            app.Shutdown(0);
            return;
        }

        if (current.LowEndMode) GarteVia.App.Services.LowEndMode.Apply();

        var window = new MainWindow();
        if (current.LowEndMode)
            window.WindowBackdropType = Wpf.Ui.Controls.WindowBackdropType.None;
        app.MainWindow = window;
        window.Show();

        var log = new FileEngineLog(paths, TimeProvider.System);
        if (notes.Count > 0)
            log.Info("Copied " + string.Join(", ", notes) + " back from a set-aside data folder.");

        // The watchdog posts its beat to the UI dispatcher at Input priority and is given the UI
        // thread's id, so a blocked dispatcher delays the beat; it is disposed when the app exits.
        var watchdog = new FreezeWatchdog(beat => window.Dispatcher.BeginInvoke(DispatcherPriority.Input, beat),
            window.Dispatcher.Thread.ManagedThreadId, log, new ClrStackCapture());
        watchdog.Start();
        app.Exit += (_, _) => watchdog.Dispose();
        LogUnhandled(app, log);
        LogPerformance(log);

        // The task is not awaited. ComposeAsync handles its own start-up errors, except
        // OutOfMemoryException.
        _ = ComposeAsync(window, themes, log);
    }

    /// <summary>Shows the language window when no choice is saved yet (or one is set to be asked),
    /// then puts the chosen language into effect before the window is composed.
    /// false means it was closed, so the caller ends without showing the main window.</summary>
    private static bool UseLanguage(System.Windows.Application app, SettingsStore settings, AppSettings saved)
    {
        var offered = AppLanguages.Offered;
        var language = LanguageChoice.Saved(saved, offered);
        // Whether to ask depends on the saved settings, the offered languages, and whether this
        // start follows an update.
        var ask = LanguageChoice.ShouldAsk(saved, GuiArgs.Current.AfterUpdateToken is not null, offered);

        if (ask
            || (GuiArgs.IsDeveloperBuild && GuiArgs.Current.DevChooseLanguage && offered.Count > 1))
        {
            var view = new LanguagePickerViewModel(offered, AppLanguages.ForWindows(CultureInfo.CurrentUICulture, offered));
            // With the default shutdown mode, closing the dialog (the only window) could end the
            // application. WPF also makes the first window shown the MainWindow, so the mode is
            // switched for the dialog, then MainWindow is cleared and the mode restored.
            var mode = app.ShutdownMode;
            app.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
            var chosen = new LanguageWindow(view).ShowDialog() == true;
            app.MainWindow = null;
            app.ShutdownMode = mode;
            if (!chosen) return false;
            language = view.Selected;
            // Settings are loaded again, not taken from the saved copy, and only Language is
            // replaced before saving.
            settings.Save(settings.Load() with { Language = language.Code });
        }

        Loc.Use(language);
        LanguageFonts.Apply(app.Resources, language);
        return true;
    }

    /// <summary>Writes how long start-up and the PowerShell checks took, so a slow
    /// machine's report carries the numbers.</summary>
    private static void LogPerformance(IEngineLog log)
    {
        PerformanceLog.WriteTo(log);
        // Every PowerShell run appends one line. A timed-out run is reported as timed out even if
        // its exit code is non-zero, and "failed" is added only for a non-zero exit code.
        PowerShellRunner.Completed += (script, result) => PerformanceLog.Write(
            $"PowerShell {script.Name}: {PerformanceLog.Time(result.Elapsed)}, {PerformanceLog.Time(result.ProcessorTime)} of processor time" +
            (Scripts.IsReadOnly(script) ? " (below-normal priority)" : string.Empty) +
            (result.TimedOut ? ", timed out" : result.ExitCode != 0 ? ", failed" : string.Empty) + ".");
    }

    private static void LogUnhandled(System.Windows.Application app, IEngineLog log)
    {
        app.DispatcherUnhandledException += (_, e) =>
        {
            // On the UI thread, where the last thing that happened is the answer to
            // "what were we doing when it crashed?".
            log.Error("Unexpected error on the UI thread (running: " + UiActivity.Describe(DateTimeOffset.UtcNow) + "): " + e.Exception);
            // The exception is marked handled and a toast is shown only once a shell is the
            // window's DataContext; before that it stays unhandled.
            if (app.MainWindow?.DataContext is ShellViewModel shell)
            {
                shell.Results.Notify(ToastKind.Error, Loc.T("Something went wrong"),
                    Loc.T("That didn't finish. Details are in the logs folder. If a change was interrupted, Backups & Fixes offers to undo it."));
                e.Handled = true;
            }
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            log.Error("Unobserved background error: " + e.Exception);
            // The exception is marked observed after it is logged.
            e.SetObserved();
        };
        // This handler can only log; it does not mark anything as handled.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => log.Error("Fatal error: " + e.ExceptionObject);
    }

    /// <summary>Reads this PC's facts off the UI thread, then composes the window's shell
    /// and starts it.</summary>
    private static async Task ComposeAsync(MainWindow window, IThemeService theme, IEngineLog log)
    {
        ShellViewModel shell;
        try
        {
            var shellFacts = new WindowsSystemFactsSource(new PowerShellRunner()) { DeferSlowFacts = true };
            var started = System.Diagnostics.Stopwatch.GetTimestamp();
            // ConfigureAwait(true) brings the continuation back to the UI thread, where Compose
            // and the window calls must run. Slow facts are deferred, so the timings list covers
            // only the quick ones.
            var system = await LowPriorityWorker.Shared.RunAsync("Reading this PC's facts", () => new LiveSystemSnapshot(shellFacts).Build()).ConfigureAwait(true);
            PerformanceLog.Write("Start-up facts in " + PerformanceLog.Time(System.Diagnostics.Stopwatch.GetElapsedTime(started)) +
                ": " + string.Join(", ", shellFacts.Timings.Select(t => $"{t.Name} {PerformanceLog.Time(t.Elapsed)}")) + "; BitLocker is read later, only if needed.");
            shell = Compose(window, theme, system, TimeProvider.System);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // No shell was built, so there is nothing half-open to show; the window is still
            // open and says what happened instead of going quiet.
            log.Error("Start-up failed: " + ex);
            var logs = "C:\\ProgramData\\GarteVia\\logs";
            window.ShowStartupError(Loc.T($"Combo's Tweaks couldn't read this PC's settings. Details are in {logs}. Close it and start it again."));
            return;
        }

        // Shutdown is hooked to both the window's Closed event and the application's Exit event,
        // so it can be called twice.
        window.Attach(shell);
        window.Closed += (_, _) => shell.Shutdown();
        System.Windows.Application.Current.Exit += (_, _) => shell.Shutdown();

        await shell.StartAsync().ConfigureAwait(true);

        // The previous version is signalled only after StartAsync completes, so a failed start-up,
        // which returns early, never sends the signal.
        if (GuiArgs.Current.AfterUpdateToken is { } token)
        {
            UpdateLauncher.SignalStarted(token);
            log.Info("Update: this version started and told the previous one.");
        }
    }

    /// <summary>
    /// The mismatch flag reaches both the registry reader and the known folders. One
    /// PowerShellRunner is shared by the update-cache facts and the network repair tools. The
    /// network repair reads snapshot.Current through a lambda, so it gets the value at the time the
    /// repair runs.
    /// </summary>
    private static OneWayActions Actions(bool mismatch, TimeProvider time, LiveSystemSnapshot snapshot)
    {
        var files = new CleanerFileSystem();
        var runner = new PowerShellRunner();
        var servicing = new RegistryServicingState(new RegistryReader(mismatch), WindowsInstaller.IsBusy);
        var updateCache = new UpdateCacheEnvironment(new ServiceControl(), new UpdateCacheFacts(runner), UpdateCacheFacts.DownloadFolder());
        var repairTools = new NetworkRepairTools(runner);
        return new OneWayActions(
            CleanerTargets.All(files, files, new KnownFolders(mismatch), servicing, time, updateCache, new RecycleBin()),
            new NetworkRepairAction(repairTools, new Pinger(), () => snapshot.Current, time),
            new WinsockResetAction(repairTools));
    }

    private static void CleanUpCrosshairImages(SettingsStore settings, CrosshairImageStore images)
    {
        var inUse = settings.CrosshairImagesInUse();
        // A null list skips clean-up entirely; it is not treated as "no images in use".
        if (inUse is not null) images.CleanUp(inUse);
    }

    private static GarteVia.Core.Updates.UpdateSources UpdateSources(AppPaths paths, TimeProvider time)
    {
        // If the product version cannot be parsed, this falls back to 0.0.0 tagged "unknown".
        var shipped = AppVersion.TryParse(GarteVia.Core.ProductInfo.Version, out var parsed)
            ? parsed
            : new AppVersion(0, 0, 0, "unknown");
        // Outside developer builds, GuiArgs.None is used, so the pretend version, the folder feed
        // and the fail-start flag are all ignored.
        var args = GuiArgs.IsDeveloperBuild ? GuiArgs.Current : GuiArgs.None;
        // The pretend version replaces the shipped one only when it parses; otherwise the shipped
        // version is kept.
        var current = args.DevPretendVersion is { } pretend && AppVersion.TryParse(pretend, out var pretended) ? pretended : shipped;
        var folder = args.DevUpdateFeed is { } feed ? new FolderUpdateSource(feed) : null;
        var data = new DataDirectory(paths, time);

        // The relaunch arguments carry the feed flag and folder, plus the fail-start flag when it
        // is set; without a folder feed they are null.
        IReadOnlyList<string>? relaunchArgs = folder is not null
            ? [GuiArgs.DevUpdateFeedFlag, args.DevUpdateFeed!, .. (args.DevFailStart ? new[] { GuiArgs.DevFailStartFlag } : Array.Empty<string>())]
            : null;

        // The folder source serves as both feed and downloader. The trust check runs each time the
        // lambda is called, and the keys are chosen for the shipped version, not the pretended
        // one.
        return new GarteVia.Core.Updates.UpdateSources(
            (IUpdateFeed?)folder ?? new WebUpdateFeed(),
            (IUpdateDownloader?)folder ?? new WebUpdateDownloader(new HttpDownloader()),
            new UpdateFiles(),
            new UpdateLauncher(),
            () => data.CheckTrust().Trusted,
            current,
            relaunchArgs,
            folder is not null,
            TrustedUpdateKeys.For(shipped));
    }
}
