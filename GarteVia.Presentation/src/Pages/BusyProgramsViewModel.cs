/*
 * View model for a page that lists the programs using the most CPU, memory or disk. Show starts a
 * background loop that reads the startup commands once, then repeatedly takes two usage readings
 * an interval apart and turns them into rates. Rows are rebuilt from the latest measurement when
 * Sort changes, and after each loop pass only while InFront returns true. Stop cancels the loop
 * through the shared token source. Each row carries a close action that asks matching, unprotected
 * windowed apps to close and reports the outcome as a toast.
 */
using System.Collections.Concurrent;
using GarteVia.Core.GameBoost;
using GarteVia.Core.Localization;
using GarteVia.Core.Monitoring;
using GarteVia.Presentation.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>What Busy programs shows, and the little it can do.</summary>
public sealed partial class BusyProgramsViewModel : ObservableObject
{
    private readonly IProcessUsage _usage;
    private readonly IRunningApps _apps;
    private readonly Func<IReadOnlyList<string>> _startupCommands;
    private readonly TimeProvider _time;
    private readonly int _cores;
    private readonly string _windowsFolder;

    /// <summary>How many rows to show. Twenty is a list; six is a verdict.</summary>
    public const int Shown = 6;

    /// <summary>
    /// Non-null exactly while a loop is running; Show checks it so a second loop is never started,
    /// and Stop cancels and clears it.
    /// </summary>
    private CancellationTokenSource? _live;
    /// <summary>
    /// Latest measurement, replaced whole on each pass; empty before Show, so changing the sort
    /// then yields no rows.
    /// </summary>
    private IReadOnlyList<BusyProgram> _programs = Array.Empty<BusyProgram>();
    /// <summary>
    /// Startup commands, read once per Show and only used for the runs-at-startup flag.
    /// </summary>
    private IReadOnlyList<string> _startup = Array.Empty<string>();

    public BusyProgramsViewModel(IProcessUsage usage, IRunningApps apps,
        Func<IReadOnlyList<string>> startupCommands, TimeProvider time,
        int cores, string windowsFolder = @"C:\Windows")
    {
        _usage = usage;
        _apps = apps;
        _startupCommands = startupCommands;
        _time = time;
        // A core count of zero or less is passed on as 1.
        _cores = Math.Max(1, cores);
        _windowsFolder = windowsFolder;
    }

    /// <summary>True while Home is the page the user is looking at.</summary>
    public Func<bool> InFront { get; set; }

    /// <summary>How often to read the counters while live.</summary>
    public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>Jumps to a page.</summary>
    public Action<string>? Navigate { get; set; }

    /// <summary>For the toasts.</summary>
    public IToastService? Toasts { get; init; }

    public string Intro => Loc.T("The programs using your PC the most right now. Nothing is read until you press Show, and it stops when you leave Home.");
    public string Note => Loc.T("Busy isn't always bad: a game or a download should be busy. Close asks a program to close like its X button, so it can ask you to save first.");

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ShowCommand)), NotifyCanExecuteChangedFor(nameof(StopCommand))]
    public partial bool IsLive { get; private set; }

    [ObservableProperty] public partial string Status { get; private set; } = string.Empty;

    /// <summary>What "busy" is measured in: the most CPU by default.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SortByCpu), nameof(SortByMemory), nameof(SortByIo))]
    public partial BusySort Sort { get; set; } = BusySort.Cpu;

    /// <summary>The three code-behind RadioButtons: picking one resorts.</summary>
    public bool SortByCpu { get => Sort == BusySort.Cpu; set { if (value) Sort = BusySort.Cpu; } }
    /// <summary>
    /// Setting false does nothing: a RadioButton being unchecked leaves Sort to whichever one was
    /// checked.
    /// </summary>
    public bool SortByMemory { get => Sort == BusySort.Memory; set { if (value) Sort = BusySort.Memory; } }
    public bool SortByIo { get => Sort == BusySort.Io; set { if (value) Sort = BusySort.Io; } }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasRows))]
    public partial IReadOnlyList<BusyProgramRow> Rows { get; private set; } = Array.Empty<BusyProgramRow>();

    public bool HasRows => Rows.Count > 0;

    private bool CanShow() => !IsLive;

    [RelayCommand(CanExecute = nameof(CanShow))]
    private void Show()
    {
        // Guards beyond CanShow, so a direct call while live is ignored.
        if (_live is not null) return;
        var cts = new CancellationTokenSource();
        _live = cts;
        IsLive = true;
        Status = Loc.T("Reading…");
        // Not awaited; LiveAsync ends quietly on cancellation.
        _ = LiveAsync(cts.Token);
    }

    private bool CanStop() => IsLive;

    [RelayCommand(CanExecute = nameof(CanStop))]
    public void Stop()
    {
        // Cancel comes before Dispose so the pending delay or read in LiveAsync sees the
        // cancellation and the loop exits.
        _live?.Cancel();
        _live?.Dispose();
        _live = null;
        IsLive = false;
        if (Rows.Count > 0) Status = Loc.T("Stopped. Press Show to read it again.");
    }

    private async Task LiveAsync(CancellationToken ct)
    {
        // Two readings an interval apart, or the numbers mean nothing.
        try
        {
            _startup = await Task.Run(_startupCommands, ct);
            // This measurement already takes one Interval but doesn't update rows; with the
            // default 3 s, the first rows appear about 9 s after Show (3 here, 3 delay, 3 next
            // measurement).
            _programs = await MeasureAsync(Interval, ct);
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(Interval, _time, ct);
                _programs = await MeasureAsync(Interval, ct);
                // Measuring continues off-page, but rows are only rebuilt while Home is in front.
                if (InFront()) UpdateRows();
            }
        }
        catch (OperationCanceledException) { return; }
    }

    // One measurement is two readings the given time apart, taken off the UI thread: CPU and disk
    // only mean something as rates between them.
    private async Task<IReadOnlyList<BusyProgram>> MeasureAsync(TimeSpan over, CancellationToken ct)
    {
        var before = await Task.Run(_usage.Read, ct);
        // Timing starts after the first read returns and ends before the second, and the measured
        // elapsed time is passed instead of over, so any overshoot of the delay is counted in the
        // rates.
        long started = _time.GetTimestamp();
        await Task.Delay(over, _time, ct);
        var after = await Task.Run(_usage.Read, ct);
        return BusyPrograms.Between(before, after, _time.GetElapsedTime(started), _cores);
    }

    /// <summary>
    /// Resorts the last measurement at once; no new reading is taken.
    /// </summary>
    partial void OnSortChanged(BusySort value) => UpdateRows();

    private void UpdateRows()
    {
        // A row that can be closed cleanly is one that is also in the window list.
        var windows = _apps?.List() ?? Array.Empty<RunningApp>();
        var rows = new List<BusyProgramRow>();
        foreach (var program in BusyPrograms.Top(_programs, Sort, Shown))
        {
            // A case-insensitive name match against an app that Protected returns null for, the
            // same test CloseAsync uses.
            var isWindow = windows.Any(w => string.Equals(w.Name, program.Name, StringComparison.OrdinalIgnoreCase)
                && GameBoostRules.Protected(w, _windowsFolder) is null);
            // Substring test on the path's file name: for example a path ending in app.exe matches
            // a command such as "C:\Apps\app.exe" --min; a program with no path is never flagged.
            var runsAtStartup = program.Path is not null
                && _startup.Any(c => c.Contains(Path.GetFileName(program.Path), StringComparison.OrdinalIgnoreCase));
            rows.Add(new BusyProgramRow(program, isWindow, runsAtStartup, CloseAsync,
                () => Navigate?.Invoke("startup")));
        }
        Rows = rows;
    }

    private Task CloseAsync(BusyProgramRow row)
    {
        var asked = 0;
        // Every matching unprotected app is asked; with two windows of one program where one
        // request succeeds, asked is 1 and the Info toast is shown.
        foreach (var app in (_apps?.List() ?? Array.Empty<RunningApp>())
            .Where(w => string.Equals(w.Name, row.Program.Name, StringComparison.OrdinalIgnoreCase)
                && GameBoostRules.Protected(w, _windowsFolder) is null))
            if (_apps!.RequestClose(app.ProcessId)) asked++;

        if (asked > 0)
            Toasts?.Show(ToastKind.Info, Loc.T($"Asked {row.Name} to close"),
                Loc.T("If it asks to save your work, answer it there. Nothing is forced closed."));
        else
            Toasts?.Show(ToastKind.Warning, Loc.T($"{row.Name} couldn't be asked to close"),
                Loc.T("Close it yourself, or with Task Manager."));
        // The work is synchronous, so an already completed task is returned.
        return Task.CompletedTask;
    }
}
