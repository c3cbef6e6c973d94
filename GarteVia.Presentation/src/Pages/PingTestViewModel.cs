using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using GarteVia.Core.Localization;
using GarteVia.Core.NetworkTests;
using GarteVia.Core.SystemModel;
using GarteVia.Presentation.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>Helps gamers tell whether app changes reduce latency: ping a stable target for a while
/// before/after applying changes and compare the results (gaps show where a ping got no reply).</summary>
public sealed partial class PingTestViewModel : ObservableObject
{
    private readonly PingRunner _runner;
    private readonly PingHistoryStore _history;
    private readonly SettingsStore _settings;
    private readonly ISystemSnapshot _system;
    private readonly TimeProvider _time;
    private CancellationTokenSource? _cts;
    private PingResult? _last;

    public PingTestViewModel(PingRunner runner, PingHistoryStore history, SettingsStore settings, ISystemSnapshot system, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(system);

        _runner = runner;
        _history = history;
        _settings = settings;
        _system = system;
        _time = time;

        foreach (var target in PingTargets.Defaults(system.Current.Network?.Gateway))
            Targets.Add(target);
        // Saved hosts are checked again on load, so an edited or corrupt settings entry is skipped
        // instead of becoming a target.
        foreach (var host in settings.Load().CustomPingHosts.Where(PingTargets.IsValidCustomHost))
            Targets.Add(new PingTarget(host, host, IsCustom: true));
        SelectedTarget = Targets.FirstOrDefault();
    }

    public ObservableCollection<PingTarget> Targets { get; } = [];
    public string Note => Loc.T("Most game servers don't answer pings, so this measures your connection quality: your router shows your own network, the public servers show your internet provider.");

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasBefore)), NotifyPropertyChangedFor(nameof(CanRemoveSelected)), NotifyCanExecuteChangedFor(nameof(RunCommand), nameof(RunAfterCommand), nameof(RemoveSelectedHostCommand))]
    private PingTarget? selectedTarget;

    /// <summary>The "host name or IP" box for the Custom add control.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AddHostCommand))]
    private string newHost = string.Empty;

    [ObservableProperty]
    private string? addHostError;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RunCommand), nameof(RunAfterCommand), nameof(SaveAsBeforeCommand), nameof(CancelCommand)), NotifyPropertyChangedFor(nameof(ShowEmptyChart))]
    private bool isRunning;
    [ObservableProperty] private string progressText = string.Empty;
    [ObservableProperty] private int progressDone;
    [ObservableProperty] private string resultText = string.Empty;
    [ObservableProperty] private string comparisonText = string.Empty;

    /// <summary>The dots (gaps = lost) for the ping that is running now or just finished.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowEmptyChart))]
    private IReadOnlyList<double?> samples = [];
    /// <summary>The dots of the stored "Before" ping for the same target, drawn faded behind the current one as the comparison.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowEmptyChart))]
    private IReadOnlyList<double?> beforeSamples = [];
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveAsBeforeCommand))]
    private bool hasResult;

    /// <summary>
    /// The empty-chart placeholder shows only when nothing is running and neither the current nor
    /// the "Before" run has dots.
    /// </summary>
    public bool ShowEmptyChart => !IsRunning && Samples.Count == 0 && BeforeSamples.Count == 0;

    /// <summary>True once there's a stored "Before" ping to compare the next "After" one with.</summary>
    public bool HasBefore => SelectedTarget is not null && _history.LatestBefore(SelectedTarget.Host) is not null;

    public bool CanRemoveSelected => SelectedTarget?.IsCustom == true;

    public int Probes => 50;
    public string RunLabel => Loc.T($"Run test ({50} pings)");

    private bool CanRun() => !IsRunning && SelectedTarget is not null;

    [RelayCommand(CanExecute = nameof(CanRun))]
    private Task RunAsync() => RunCoreAsync("Test");

    private bool CanRunAfter() => CanRun() && HasBefore;

    [RelayCommand(CanExecute = nameof(CanRunAfter))]
    private Task RunAfterAsync() => RunCoreAsync("After");

    private bool CanSaveAsBefore() => !IsRunning && HasResult && _last is not null;

    [RelayCommand(CanExecute = nameof(CanSaveAsBefore))]
    private void SaveAsBefore()
    {
        // The stored copy gets its own tag; the unsaved result in history keeps its original tag.
        var before = _last! with { Tag = "Before" };
        _history.Add(before);
        BeforeSamples = before.Samples;
        ComparisonText = Loc.T("Saved as \"Before\". Apply your changes, then run the \"After\" test on the same target.");
        // HasBefore is computed from the history store, so it and the "After" command must be told
        // by hand when a new "Before" is added.
        OnPropertyChanged(nameof(HasBefore));
        RunAfterCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(IsRunning))]
    private void Cancel() => _cts?.Cancel();

    private bool CanAddHost() => !string.IsNullOrWhiteSpace(NewHost);

    /// <summary>Validates the typed host, adds it as a Custom target (or just selects the existing one if it's already in the list) and remembers it.</summary>
    [RelayCommand(CanExecute = nameof(CanAddHost))]
    private void AddHost()
    {
        // Hosts are trimmed and lowercased so the saved list and the duplicate check below match
        // regardless of how the user typed them.
        var host = NewHost.Trim().ToLowerInvariant();
        if (!PingTargets.IsValidCustomHost(host))
        {
            AddHostError = Loc.T("Type a host name like eu.example.com or an IP address like 1.0.0.1 (no http:// or paths).");
            return;
        }

        AddHostError = null;
        // An existing entry, built-in or custom, is selected instead of added twice, and settings
        // are saved only when the list actually changed.
        var target = Targets.FirstOrDefault(t => string.Equals(t.Host, host, StringComparison.OrdinalIgnoreCase));
        if (target is null)
        {
            target = new PingTarget(host, host, IsCustom: true);
            Targets.Add(target);
            SaveCustomHosts();
        }

        SelectedTarget = target;
        NewHost = string.Empty;
    }

    [RelayCommand(CanExecute = nameof(CanRemoveSelected))]
    private void RemoveSelectedHost()
    {
        if (SelectedTarget is not { IsCustom: true } target) return;
        Targets.Remove(target);
        SaveCustomHosts();
        // Falls back to the first target, or null when the list is empty, which disables running.
        SelectedTarget = Targets.FirstOrDefault();
    }

    private void SaveCustomHosts()
    {
        // Settings are reloaded before saving so other fields written elsewhere aren't overwritten
        // by a stale copy; only custom hosts are stored, in list order.
        _settings.Save(_settings.Load() with { CustomPingHosts = [.. Targets.Where(t => t.IsCustom).Select(t => t.Host)] });
    }

    partial void OnSelectedTargetChanged(PingTarget? value)
    {
        // Switching target shows that target's latest "Before" dots, or none, so a comparison
        // never mixes hosts.
        BeforeSamples = value is null ? [] : _history.LatestBefore(value.Host)?.Samples ?? [];
    }

    /// <summary>Resolves the host first (so the result names the IP that was picked), then pings it 50 times with a live progress line
    /// that also fills the chart as the pings come in (a gap = a timeout).</summary>
    /// <param name="tag"><c>"Test"</c> for a plain run, <c>"After"</c> when a "Before" run of the same target is stored — enables the comparison line.</param>
    [SuppressMessage("Reliability", "CA2000", Justification = "the CancellationTokenSource lives until the run finishes — it is disposed in the finally")]
    private async Task RunCoreAsync(string tag)
    {
        var target = SelectedTarget!;
        IsRunning = true;
        ResultText = string.Empty;
        ComparisonText = string.Empty;
        HasResult = false;
        ProgressDone = 0;
        var live = new List<double?>();
        // Pings can still come in after the run has moved on (or ended) — ignore those.
        bool finished = false;
        var gate = new object();
        _cts = new CancellationTokenSource();
        try
        {
            ProgressText = Loc.T($"Looking up {target}…");
            var progress = new Progress<(int done, double? ms)>(p =>
            {
                lock (gate)
                {
                    // Progress<T> posts its callback to the captured context, so reports can
                    // arrive late or out of order; a report whose count is not past the samples
                    // already held is a repeat or stale one and is dropped, which keeps the chart
                    // growing one dot at a time.
                    if (finished || p.done <= live.Count) return;
                    live.Add(p.ms);
                    ProgressDone = p.done;
                    // A fresh copy is assigned each time because the chart only redraws when the
                    // property changes, and reusing the same list instance would raise no change
                    // notification.
                    Samples = [.. live];
                    ProgressText = Loc.T($"Sending ping {p.done}/{50} to {target}…");
                }
            });
            var token = _cts.Token;
            var (resolved, resolvedSamples, error) = await Background.RunAsync("Ping test", _ => _runner.RunAsync(target, progress, token));

            // Set under the same lock as the callback so no queued report can add a dot after the
            // final samples are shown below.
            lock (gate)
                finished = true;
            if (error is not null)
            {
                ResultText = error;
                return;
            }

            var when = _time.GetUtcNow();
            var result = new PingResult(
                WhenUtc: when,
                TargetName: target.Name,
                Host: target.Host,
                Address: resolved.ToString(),
                AdapterMedium: _system.Current.Network?.Active?.Kind.ToString() ?? "Unknown",
                Tag: tag,
                Samples: resolvedSamples);
            // The runner's final list replaces the live one, so any report dropped or still queued
            // doesn't leave a hole in the finished chart.
            Samples = resolvedSamples;
            _last = result;
            ResultText = result.Statistics.Summary;
            // A run where nothing answered can't be saved as "Before", since there would be no
            // timings to compare against.
            HasResult = !result.Statistics.NoReplies;

            // The "Before" run is looked up before this result is stored, so the comparison never
            // picks up the run it is comparing.
            if (tag == "After")
            {
                var before = _history.LatestBefore(target.Host);
                if (before is not null)
                    ComparisonText = PingComparison.Compare(before, result).Note;
            }

            _history.Add(result);
        }
        catch (OperationCanceledException)
        {
            ResultText = Loc.T("Stopped.");
        }
        finally
        {
            ProgressText = string.Empty;
            IsRunning = false;
            // The source is disposed and cleared whether the run ends, fails or is cancelled, so
            // Cancel afterwards finds null and does nothing.
            _cts.Dispose();
            _cts = null;
        }
    }
}
