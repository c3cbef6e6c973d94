using GarteVia.Core.Abstractions;
using GarteVia.Core.Cli;
using GarteVia.Core.Engine;
using GarteVia.Core.Journal;
using GarteVia.Core.Licensing;
using GarteVia.Core.Profiles;
using GarteVia.Core.Scripting;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Timing;
using GarteVia.Core.Tweaks;
using GarteVia.Platform.Engine;
using GarteVia.Platform.Timing;
using GarteVia.Presentation.Services;
using System.Windows;

namespace GarteVia.App;

/// <summary>
/// The WPF application: starts the keyboard focus cues and, unless a host has already taken
/// care of it, the normal GUI startup.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Set before startup by the multi-call GUI host, where the launched applet has already
    /// loaded and constructed the host's own generated application but must only show its
    /// window instead of running the normal startup path a second time and spawning another
    /// whole application.
    /// </summary>
    public static bool SkipDefaultStartup { get; set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        GarteVia.App.Controls.FocusCues.Start();
        if (!SkipDefaultStartup)
            GuiHost.Start(this);
    }
}

/// <summary>
/// The engine factory handed to command-line operations. One instance caches the system facts
/// and the machine connection for the whole command-line run.
/// </summary>
internal sealed class CliEngines : ICliEngineFactory
{
    /// <summary>
    /// Computed at most once per instance: the first System() call reads the facts and builds the
    /// info, and every later call returns the same pair.
    /// </summary>
    private readonly Lazy<(SystemFacts Facts, SystemInfo Info)> _system;
    private IPowerShellRunner powerShell;
    /// <summary>
    /// Null until Machine() first connects; kept afterwards so the connection is built only once
    /// per run.
    /// </summary>
    private (MachineReader Reader, MachineWriter Writer)? _machine;
    private readonly WindowsTimer _timer = new();
    private TimeProvider time;

    public CliEngines(ISystemFactsSource source, IPowerShellRunner powerShell, TimeProvider time)
    {
        this.powerShell = powerShell; this.time = time;
        _system = new Lazy<(SystemFacts, SystemInfo)>(() =>
        {
            var facts = source.Read();
            return (facts, SystemInfoBuilder.Build(facts));
        });
    }

    /// <summary>
    /// Rebuilt on each access, but the user-mismatch flag comes from the cached facts, so the first
    /// use of Paths also triggers the facts read.
    /// </summary>
    private AppPaths Paths => new(new Platform.Files.KnownFolders(System().Session.UserMismatch));
    public SystemInfo System() => _system.Value.Info;
    /// <summary>Whether the current end user agreement has been accepted, read from the same
    /// settings store the GUI reads and writes through <see cref="SettingsStore"/>.</summary>
    public bool EulaAccepted => new SettingsStore(new Platform.Files.AppDataStore(Paths), Paths).Load().AcceptedEulaVersion >= AppSettings.CurrentEulaVersion;
    public ITimerResolution Timer => _timer;
    public ISleepProbe SleepProbe => _timer;
    public MachineReader Machine()
    {
        // Return the cached reader when a connection already exists; the writer from the same
        // connection is kept alongside it.
        if (_machine is { } machine) return machine.Reader;
        var built = Platform.Engine.EngineFiles.Connect(Paths);
        _machine = built;
        return built.Reader;
    }

    /// <summary>The engine the app builds, over this run's one machine connection, with the
    /// command line's confirmations.</summary>
    public TweakEngine Create(IConfirmationService confirmations, bool readOnly, bool ignoreOsGate = false)
    {
        Machine();
        var (reader, writer) = _machine!.Value;
        var paths = Paths;
        var store = new Platform.Files.AppDataStore(paths);
        var session = _system.Value.Facts.Session;
        return new TweakEngine(new EngineDependencies(TweakCatalog.All, System, reader, readOnly ? null : writer, new JournalStore(store, paths, time),
            new EngineLock(), confirmations, new RestorePointService(), LicenceService.ForThisBuild(store, paths, time), new BootTimeProvider(),
            time, session.InteractiveUserSid ?? session.ProcessUserSid, new Platform.Logging.FileEngineLog(paths, time),
            // The one switch that lifts the Windows Server check, for a dry run that asked.
            Options: ignoreOsGate ? new EngineOptions { AllowServerForContractTests = true } : null,
            DataDirectory: new Platform.Files.DataDirectory(paths, time),
            DnsChecks: new NetworkDnsChecks(new Platform.Network.UdpExchange(), new Platform.Network.HostResolver(), time),
            Servicing: new RegistryServicingState(new Platform.Registry.RegistryReader(System().Session.UserMismatch), Platform.Registry.WindowsInstaller.IsBusy),
            BitLocker: new BitLocker(), Restarter: new Restarter()));
    }

    public CustomProfile? FindCustomProfile(string nameOrId)
        => new CustomProfileStore(new Platform.Files.AppDataStore(Paths), Paths).Find(nameOrId);

    public GarteVia.Core.Profiles.QuickOptimiseHistoryStore QuickOptimiseHistory
        => new(new Platform.Files.AppDataStore(Paths), Paths);

    /// <summary>
    /// Returns null rather than throwing when listing drives fails with InvalidOperationException,
    /// so callers can tell a failed listing from an empty one.
    /// </summary>
    public IReadOnlyList<DriveFact>? Drives()
    {
        try
        { return [.. new Platform.Storage.DriveTools(powerShell, time).ListDrives().Select(DriveFact.From)]; }
        catch (InvalidOperationException) { return null; }
    }
}
