/*
 * Runs a notification-area icon in one of three modes: holding a requested Windows timer
 * resolution, showing only the crosshair, or a plain launcher. A named mutex allows one process
 * per mode. TrayContext builds the icon and its fixed menu items, then checks every half second
 * whether the main app's named mutex exists. While it is absent the tray hosts a crosshair overlay
 * through CrosshairHost, and while it is present the overlay is stopped. A named stop event or a
 * menu item ends the message loop, and outside crosshair-only mode SeasonGreeter may pop up a
 * greeting window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CommunityToolkit.Mvvm.ComponentModel;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Crosshair;
using GarteVia.Core.Licensing;
using GarteVia.Core.Localization;
using GarteVia.Core.Timing;
using GarteVia.Platform.Files;
using GarteVia.Platform.Hardware;
using GarteVia.Platform.Monitoring;
using GarteVia.Platform.Processes;
using GarteVia.Platform.Timing;
using GarteVia.Presentation.Pages;
using GarteVia.Presentation.Services;
using LicencePlan = GarteVia.Presentation.Upgrade.LicencePlan;
using WpfApplication = System.Windows.Application;
using WpfSeasonGreetingView = GarteVia.App.Views.SeasonGreetingView;
using WpfThickness = System.Windows.Thickness;
using WpfWindow = System.Windows.Window;
using WpfResizeMode = System.Windows.ResizeMode;
using WpfWindowStyle = System.Windows.WindowStyle;
using WpfSizeToContent = System.Windows.SizeToContent;
using WpfWindowStartupLocation = System.Windows.WindowStartupLocation;

namespace GarteVia.App;

internal static class TrayHost
{
    public const string PlainTrayName = "Local\\GarteVia.Tray";
    public const string TimerTrayName = "Local\\GarteVia.TrayHold";
    public static int Run(double? holdMs, bool crosshairOnly)
    {
        // Crosshair-only wins over a timer request, so each mode gets its own single-instance
        // name, and a plain tray and a timer tray can run side by side.
        var owner = crosshairOnly ? CrosshairTrayHandoff.CrosshairOnlyTrayName
                    : holdMs is null  ? PlainTrayName
                                      : TimerTrayName;
        // Owning the mutex from creation makes this process the instance for the mode; a second
        // launch in the same mode finds it already present and exits quietly with 0.
        using var instance = new Mutex(true, owner, out bool isNew);
        if (!isNew) return 0;

        // Kept open, but never owned, for the whole run, so the name exists exactly as long as
        // this tray process holds the handle.
        using var canHost = new Mutex(false, CrosshairTrayHandoff.TrayCanHostName);

        // The language must be chosen before TrayContext is built, because every menu label and
        // tooltip is translated once in its constructor.
        UseSavedLanguage();
        using var stop = TrayHoldControl.CreateStopEvent();

        var timer = new WindowsTimer();
        // With no hold requested, no request is made and reported stays null; otherwise reported
        // is the value Windows returned, or null if it refused.
        double? reported = holdMs is { } request ? timer.Request(request) : null;

        try
        {
            Application.EnableVisualStyles();
            using var context = new TrayContext(holdMs, reported, stop, crosshairOnly);
            Application.Run(context);
        }
        finally
        {
            // Runs even if the message loop throws, so a held timer request is always given back
            // when this process leaves Run.
            if (holdMs is not null) timer.Release();
        }
        return 0;
    }

    private static void UseSavedLanguage()
    {
        var settings = new SettingsStore(new AppDataStore(), new AppPaths(new KnownFolders(false)));
        Loc.Use(LanguageChoice.Saved(settings.Load(), AppLanguages.Offered));
    }

    /// <summary>
    /// Owns the tray icon, its menu and the crosshair and greeting helpers, all on the thread that
    /// runs the message loop; other threads reach it only through _ui.BeginInvoke.
    /// </summary>
    private sealed class TrayContext : ApplicationContext
    {
        private readonly NotifyIcon _icon;
        private readonly RegisteredWaitHandle _wait;
        private readonly Control _ui;
        private readonly System.Windows.Forms.Timer _watch;
        private readonly List<ToolStripItem> _ownItems = new();
        private readonly bool _crosshairOnly;
        private readonly string _text;
        private CrosshairHost? _crosshair;
        private bool? _appWasOpen;
        private SeasonGreeter? _season;

        public TrayContext(double? holdMs, double? reported, EventWaitHandle stop, bool crosshairOnly)
        {
            // A hidden control whose handle is created at once, so BeginInvoke can queue work onto
            // this thread even before Application.Run starts pumping.
            _ui = new Control();
            _ui.CreateControl();
            _crosshairOnly = crosshairOnly;

            var menu = TrayMenuLook.NewMenu();
            if (holdMs is { } requested)
            {
                string requestedText = TrayHoldCommand.Ms(requested);
                _text = reported is { } windows
                    ? Loc.T($"Combo's Tweaks: timer held at {requestedText} ms (Windows: {windows.ToString("0.###", CultureInfo.InvariantCulture)} ms)")
                    : Loc.T("Combo's Tweaks: Windows didn't accept the timer request");

                // These fixed items are kept in _ownItems and reused on every menu opening;
                // crosshair items are rebuilt in front of them.
                _ownItems.Add(new ToolStripMenuItem(reported is not null ? Loc.T($"Timer: {requestedText} ms") : Loc.T("Timer: not held")) { Enabled = false });
                _ownItems.Add(new ToolStripSeparator());
                _ownItems.Add(TrayMenuLook.Item(Loc.T("Open Combo's Tweaks"), OpenMainWindow));
                _ownItems.Add(TrayMenuLook.Item(Loc.T("Stop holding the timer (until next sign-in)"), ExitThread));
            }
            else if (crosshairOnly)
            {
                _text = "Combo Crosshair";
                _ownItems.Add(TrayMenuLook.Item(Loc.T("Open Combo's Tweaks"), OpenMainWindow));
                _ownItems.Add(TrayMenuLook.Item(Loc.T("Turn the crosshair off"), ExitThread));
            }
            else
            {
                _text = "Combo's Tweaks";
                _ownItems.Add(TrayMenuLook.Item(Loc.T("Open Combo's Tweaks"), OpenMainWindow));
                _ownItems.Add(TrayMenuLook.Item(Loc.T("Close this icon (until next sign-in)"), ExitThread));
            }
            menu.Items.AddRange(_ownItems.ToArray());
            // The menu is rebuilt on each opening, so crosshair entries always reflect the current
            // overlay state.
            menu.Opening += (_, _) => BuildMenu(menu);

            _icon = new NotifyIcon
            {
                Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!),
                Text = Fit(_text),
                ContextMenuStrip = menu,
                Visible = true,
            };
            _icon.DoubleClick += (_, _) => OpenMainWindow();

            // The stop event fires on a thread-pool thread; ExitThread is marshalled to the UI
            // thread because it disposes this context and the icon.
            _wait = ThreadPool.RegisterWaitForSingleObject(
                stop, (_, _) => _ui.BeginInvoke(ExitThread), null, Timeout.Infinite, executeOnlyOnce: true);

            _watch = new System.Windows.Forms.Timer { Interval = 500 };
            _watch.Tick += (_, _) => Watch();
            _watch.Start();
            // Runs the first check as soon as the loop starts instead of waiting the first 500 ms
            // tick.
            _ui.BeginInvoke(Watch);
            if (!crosshairOnly) _ui.BeginInvoke((Action)(() => _season = SeasonGreeter.Start()));
        }

        /// <summary>
        /// NotifyIcon rejects tooltip text longer than 127 characters, so longer text is cut; for
        /// example, a 140-character title keeps its first 127.
        /// </summary>
        private static string Fit(string text)
            => text.Length <= 127 ? text : text[..127];

        /// <summary>
        /// Acts only on changes in whether the main app is open; _appWasOpen starts null, so the
        /// first call always counts as a change.
        /// </summary>
        private void Watch()
        {
            bool appOpen = NamedObjects.MutexExists(CrosshairTrayHandoff.AppOpenName);
            // No change: only the tooltip is refreshed, since the crosshair's title can change
            // while it runs.
            if (appOpen == _appWasOpen)
            {
                if (_crosshair is { } crosshair) _icon.Text = Fit(crosshair.Page.TrayTitle);
                return;
            }
            bool firstObservation = _appWasOpen is null;
            _appWasOpen = appOpen;

            // App opened: the overlay is stopped, and a crosshair-only tray has nothing left to
            // do. App closed: the overlay is started. A crosshair-only tray exits only when that
            // fails on its very first check, e.g. launched while the crosshair is turned off;
            // later failures keep the icon.
            if (appOpen)
            {
                StopCrosshair();
                if (_crosshairOnly) ExitThread();
            }
            else if (!StartCrosshair() && _crosshairOnly && firstObservation)
            {
                ExitThread();
            }
        }

        /// <summary>
        /// Returns true when an overlay is already running or was just started; Start returns null
        /// when another process holds the crosshair or it is turned off, and other exceptions apart
        /// from out-of-memory also count as failure.
        /// </summary>
        private bool StartCrosshair()
        {
            if (_crosshair is not null) return true;
            try { _crosshair = CrosshairHost.Start(_icon); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { _crosshair = null; }
            _icon.Text = Fit(_crosshair?.Page.TrayTitle ?? _text);
            return _crosshair is not null;
        }

        private void StopCrosshair()
        {
            _crosshair?.Dispose();
            _crosshair = null;
            _icon.Text = Fit(_text);
        }

        private void BuildMenu(ContextMenuStrip menu)
        {
            // Items added on a previous opening are disposed before clearing, while the shared
            // _ownItems survive and are added again below.
            foreach (var item in menu.Items.Cast<ToolStripItem>().Where(i => !_ownItems.Contains(i)).ToList())
                item.Dispose();
            menu.Items.Clear();

            var crosshair = _crosshair;
            if (crosshair is not null)
            {
                foreach (var item in crosshair.Page.TrayMenu())
                    menu.Items.Add(TrayMenuLook.Build(item, crosshair.Run));
                // A crosshair-only tray already has its own item to turn the crosshair off, which
                // also exits, so the extra one appears only in the other modes.
                if (!_crosshairOnly) menu.Items.Add(TrayMenuLook.Item(Loc.T("Turn the crosshair off"), StopCrosshair));
                menu.Items.Add(new ToolStripSeparator());
                _icon.Text = Fit(crosshair.Page.TrayTitle);
            }
            menu.Items.AddRange(_ownItems.ToArray());
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The poll timer is stopped first so no tick can start a new overlay while the
                // rest is torn down.
                _watch.Dispose();
                _season?.Dispose();
                StopCrosshair();
                _wait.Unregister(null);
                // Hiding before disposal removes the icon from the notification area straight
                // away.
                _icon.Visible = false;
                _icon.Dispose();
                _ui.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Starts this same executable with no arguments to open the main window; a Win32Exception
        /// from the launch is ignored so a failed start leaves the tray running.
        /// </summary>
        private static void OpenMainWindow()
        {
            try
            {
                using var _ = Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true });
            }
            catch (Win32Exception) { }
        }
    }

    /// <summary>
    /// Owns one crosshair overlay: a cross-process mutex, an invisible WPF window for the overlay,
    /// a game activity monitor and the view model that drives them.
    /// </summary>
    private sealed class CrosshairHost : IDisposable
    {
        private const string HostName = "Local\\GarteVia.Tray.Crosshair";

        private readonly Mutex _host;
        private readonly WpfWindow _window;
        private readonly GameActivityMonitor _games;
        private readonly NotifyIcon _icon;

        private CrosshairHost(Mutex host, WpfWindow window, GameActivityMonitor games, CrosshairViewModel page, NotifyIcon icon)
        {
            _host = host; _window = window; _games = games; Page = page; _icon = icon;
        }

        public CrosshairViewModel Page { get; }

        public static CrosshairHost? Start(NotifyIcon icon)
        {
            var host = new Mutex(false, HostName);
            // A zero timeout makes this a test, not a wait: if another process owns the crosshair,
            // null is returned. An AbandonedMutexException still grants ownership, so it falls
            // through to drawing.
            try { if (!host.WaitOne(0)) { host.Dispose(); return null; } }
            catch (AbandonedMutexException) { }

            // Draw either returns a host that owns the mutex or releases it itself; only an
            // exception leaves it owned, so it is released and disposed here before rethrowing.
            try { return Draw(host, icon); }
            catch { host.ReleaseMutex(); host.Dispose(); throw; }
        }

        private static CrosshairHost? Draw(Mutex host, NotifyIcon icon)
        {
            var paths = new AppPaths(new KnownFolders(false));
            var data = new AppDataStore();
            // Changes made from the tray menu are saved through CrosshairTrayStore only when that
            // path is configured; otherwise ReadOnlyStore silently drops them.
            var changes = paths.CrosshairTrayChanges is { } on
                ? new SettingsStore(new CrosshairTrayStore(data, new AppDataStore(), paths.Settings, on), paths)
                : new SettingsStore(new ReadOnlyStore(data), paths);
            var licence = LicenceService.ForThisBuild(data, paths, TimeProvider.System);
            // The image store is static and shared, so it is created only on the first overlay and
            // reused afterwards.
            Controls.CrosshairCanvas.Images ??= new CrosshairImageStore(data, paths);

            var window = new WpfWindow
            {
                ShowInTaskbar = false, ShowActivated = false,
                Title = "Combo Crosshair",
            };
            var games = new GameActivityMonitor(Platform.Engine.EngineFiles.Connect(paths).Reader);
            var page = new CrosshairViewModel(changes, new LicencePlan(licence), new Services.WpfCrosshairOverlay(window))
            {
                Images = Controls.CrosshairCanvas.Images,
                Games = games,
            };
            // A crosshair that is off, or not meant to keep running, gets no host: everything just
            // created is undone and the mutex released, so StartCrosshair reports failure.
            if (!page.IsOn || !page.KeepRunning)
            {
                games.Dispose();
                window.Close();
                host.ReleaseMutex();
                host.Dispose();
                return null;
            }
            games.Start();
            page.Restore();

            var result = new CrosshairHost(host, window, games, page, icon);
            result.NoticeOnce(paths);
            return result;
        }

        /// <summary>
        /// Runs a menu action and shows a 6-second balloon only when the status text changed to
        /// something non-empty; e.g. "" to "Crosshair hidden" shows it, while the same text twice
        /// does not. A failed action shows nothing.
        /// </summary>
        public void Run(Action run)
        {
            var before = Page.Status;
            try { run(); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { return; }
            var after = Page.Status;
            if (after is { Length: > 0 } && after != before)
                _icon.ShowBalloonTip(6000, "Combo Crosshair", after, ToolTipIcon.Info);
        }

        /// <summary>
        /// The marker file is written before the balloon shows, so the notice appears at most once;
        /// if the marker cannot be checked or written, the balloon is skipped.
        /// </summary>
        private void NoticeOnce(AppPaths paths)
        {
            if (paths.CrosshairTrayNoticeShown is not { } marker) return;
            var data = new AppDataStore();
            try
            {
                if (data.Exists(marker)) return;
                data.WriteAllBytesAtomic(marker, "shown"u8);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
            _icon.ShowBalloonTip(10000, CrosshairViewModel.TrayNoticeTitle, Page.TrayNotice, ToolTipIcon.Info);
        }

        public void Dispose()
        {
            Page.Shutdown();
            _games.Dispose();
            _window.Close();
            // Mutex ownership is tied to a thread; Start and Dispose are both reached from the
            // tray's UI thread, so the release happens on the thread that acquired it.
            _host.ReleaseMutex();
            _host.Dispose();
        }
    }

    /// <summary>
    /// Runs the seasonal greeting logic and shows a transparent, topmost greeting window each time
    /// the view model raises ShowGreeting.
    /// </summary>
    private sealed class SeasonGreeter : IDisposable
    {
        private readonly ChristmasViewModel _season;
        private readonly CancellationTokenSource _stop = new();
        private WpfWindow? _window;

        private SeasonGreeter(ChristmasViewModel season)
        {
            _season = season;
            season.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(ChristmasViewModel.ShowGreeting) && season.ShowGreeting) Show();
            };
        }

        public static SeasonGreeter? Start()
        {
            try
            {
                var paths = new AppPaths(new KnownFolders(false));
                // Returns null when no greeting path is set or any setup step throws, so the tray
                // runs on without a greeter.
                if (paths.SeasonGreeting is null) return null;

                var data = new AppDataStore();
                var settings = new SettingsStore(new ReadOnlyStore(data), paths);
                var current = settings.Load();
                // Animation and low-end choices from saved settings are applied here, since the
                // tray process does not go through the main window's startup.
                Controls.Motion.Choice = current.Animations;
                if (current.LowEndMode) Services.LowEndMode.Apply();
                var licence = LicenceService.ForThisBuild(data, paths, TimeProvider.System);
                var page = new ChristmasViewModel(new ChristmasLookSetting(settings), licence,
                                                  GarteVia.Core.Licensing.Pricing.Current, GuiArgs.SeasonTime ?? TimeProvider.System,
                                                  null, new SeasonGreetingMemory(data, SeasonGreetingMemory.FileFor(paths, GuiArgs.SeasonTime is not null)))
                {
                    FirstName = FirstName,
                    // Anything that would sound off, or steal the screen from a game or the app itself.
                    CanGreet = () => !NamedObjects.MutexExists(CrosshairTrayHandoff.AppOpenName)
                                     && !settings.Load().ChristmasLookOff
                                     && GameActivityMonitor.ScreenIsFree(),
                };
                var greeter = new SeasonGreeter(page);
                // One tick runs before the cancellable loop starts, so a due greeting is
                // considered at once.
                page.Tick();
                page.Start(greeter._stop.Token);
                return greeter;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
        }

        /// <summary>
        /// Looks up the account's full name and falls back to the login name when it is empty; any
        /// lookup failure except out-of-memory gives null.
        /// </summary>
        private static string? FirstName()
        {
            try
            {
                string? name = UserFirstName.Read($"{Environment.UserDomainName}\\{Environment.UserName}");
                return name is { Length: > 0 } ? name : Environment.UserName;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
        }

        private void Show()
        {
            // Only one greeting window at a time: an earlier one is closed first.
            _window?.Close();
            EnsureAppResources();

            var view = new WpfSeasonGreetingView { DataContext = _season, AutoClose = WpfSeasonGreetingView.TrayShownFor };

            // Declared before being assigned so the Closed handlers below capture this exact
            // window.
            WpfWindow? window = null;
            window = new WpfWindow
            {
                WindowStyle = WpfWindowStyle.None,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                ResizeMode = WpfResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
                SizeToContent = WpfSizeToContent.WidthAndHeight,
                WindowStartupLocation = WpfWindowStartupLocation.CenterScreen,
                Title = "Combo's Tweaks",
                Content = new System.Windows.Controls.Border { Padding = new WpfThickness(48), Child = view },
            };
            _window = window;
            view.Closed += (_, _) => window.Close();
            // A stale window closing must not forget the greeting that replaced it.
            window.Closed += (_, _) => { if (_window == window) _window = null; };
            window.Show();
        }

        /// <summary>
        /// WPF views need the application's resources; a WPF Application is created at most once,
        /// and explicit shutdown keeps closing a greeting window from ending it.
        /// </summary>
        private static void EnsureAppResources()
        {
            if (WpfApplication.Current is not null) return;
            App.SkipDefaultStartup = true;
            var app = new App();
            app.InitializeComponent();
            app.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
        }

        public void Dispose()
        {
            // Cancelling stops the view model's loop before the window is closed.
            _stop.Cancel();
            _stop.Dispose();
            _window?.Close();
        }
    }

    /// <summary>
    /// Passes reads and listings through to the wrapped store, while writes are dropped, SetAside
    /// returns the same path and Delete reports false without deleting.
    /// </summary>
    private sealed class ReadOnlyStore : IAppDataStore
	{
		private readonly IAppDataStore _app;
	
		public ReadOnlyStore(IAppDataStore app) => _app = app;
	
		public bool Exists(WinPath file) => _app.Exists(file);
		public byte[] ReadAllBytes(WinPath file) => _app.ReadAllBytes(file);
		public void WriteAllBytesAtomic(WinPath file, ReadOnlySpan<byte> content) { }
		public IReadOnlyList<WinPath> ListFiles(WinPath directory, string? suffix) => _app.ListFiles(directory, suffix);
		public WinPath SetAside(WinPath file) => file;
		public bool Delete(WinPath file) => false;
	}
}
