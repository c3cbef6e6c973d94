using System;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Actions;
using GarteVia.Core.GameBoost;
using GarteVia.Core.Ai;
using GarteVia.Core.Input;
using GarteVia.Core.Hardware;
using GarteVia.Core.Debloat;
using GarteVia.Core.Licensing;
using GarteVia.Core.Resources;
using GarteVia.Core.Engine;
using GarteVia.Core.Timing;
using GarteVia.Core.Measure;
using GarteVia.Core.Crosshair;
using GarteVia.Core.Monitoring;
using GarteVia.Core.NetworkTests;
using GarteVia.Core.Startup;
using GarteVia.Core.Updates;
using GarteVia.Presentation.Services;
using GarteVia.Presentation.Updates;

namespace GarteVia.Presentation;
/// <summary>
/// One value holding the seams the page bundles share.
/// </summary>
public sealed record GuiServices(IToastService Toasts, IThemeService Theme, IFileSaver Saver, IShellActions Shell,
    ISystemSnapshot System, IAppDataStore Store, AppPaths Paths, TimeProvider Time, ILicenceService Licence,
    IPinger Pinger, IHostResolver Resolver, IUdpExchange Udp, OneWayActions Actions, IStartupFiles StartupFiles,
    IKnownFolders Folders, TimeSpan? PingInterval = null, IFilePicker? FilePicker = null,
    ITimerResolution? Timer = null, ISleepProbe? SleepProbe = null, ITrayHoldControl? Tray = null,
    Func<string>? ExePath = null, IDialogPresenter? Dialogs = null, IRestorePointCatalog? RestorePointCatalog = null,
    OfficialDownloads? Downloads = null, ILoadGenerator? LoadGenerator = null, IHardwareDetailsReader? Hardware = null,
    IFirmwareRestarter? Firmware = null, IRunningApps? RunningApps = null, TimeSpan? BoostCloseWait = null,
    ISystemUsage? Usage = null, IDriveTools? Drives = null, IAppPackages? AppPackages = null,
    IAutorunSources? Autoruns = null, string? UserFirstName = null, bool CheckOnlyWhatIsShown = false,
    IGameActivity? Games = null, IWindowActivity? Window = null, IAiClient? Ai = null,
    UpdateSources? Updates = null, IUpdateHost? UpdateHost = null, IEngineLog? Log = null,
    IMouseReportProbe? Mouse = null, IBootTimeReader? BootTimes = null, IFrameCapture? Frames = null,
    IProcessUsage? ProcessUsage = null, IThermalProbe? Thermals = null, IResultPictures? Pictures = null,
    Func<bool?>? OnBattery = null, IHotkeyHost? Hotkey = null, ICrosshairOverlay? Crosshair = null,
    CrosshairImageStore? CrosshairImages = null, ICrosshairTrayLink? CrosshairTray = null,
    TimeProvider? SeasonTime = null);
