/*
 * Runs a cancellable DNS speed test and turns its scores into rows and a verdict. A run reads the
 * current DNS servers in the background, builds the candidate list from them, and benchmarks those
 * candidates while progress reports update ProgressText. It then fills Results with one row per
 * score and sets Verdict by comparing the fastest answer with the best current server. IsRunning
 * gates both commands, so only one run is active at a time. _cts exists only for the length of a
 * run, and Cancel signals it.
 */
using System.Collections.ObjectModel;
using GarteVia.Core.Localization;
using GarteVia.Core.NetworkTests;
using GarteVia.Presentation.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>View model for the DNS race test page.</summary>
public sealed partial class DnsTestViewModel : ObservableObject
{
    private readonly DnsBenchmark benchmark;
    /// <summary>
    /// Called once per run through Background.RunAsync with a read timeout.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> currentServers;
    /// <summary>
    /// Created at the start of each run, then disposed and set to null in the finally block, so it
    /// is non-null only while a run is active.
    /// </summary>
    private CancellationTokenSource? _cts;

    public DnsTestViewModel(DnsBenchmark benchmark, Func<IReadOnlyList<string>> currentServers)
    {
        this.benchmark = benchmark;
        this.currentServers = currentServers;
        Results = [];
        ProgressText = string.Empty;
        Verdict = string.Empty;
    }

    public string Copy => Loc.T(DnsBenchmark.Copy);

    public ObservableCollection<DnsResultRow> Results { get; }

    /// <summary>
    /// Each change re-evaluates the Run and Cancel commands, so the page enables exactly one of
    /// them at a time.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RunCommand), nameof(CancelCommand))]
    public partial bool IsRunning { get; set; }

    [ObservableProperty]
    public partial string ProgressText { get; set; }

    [ObservableProperty]
    public partial string Verdict { get; set; }

    private bool CanRun() => !IsRunning;

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunAsync()
    {
        IsRunning = true;
        Results.Clear();
        Verdict = string.Empty;
        _cts = new CancellationTokenSource();
        try
        {
            IReadOnlyList<string> current;
            try
            {
                current = await Background.RunAsync(
                    "Reading your DNS servers",
                    currentServers,
                    Background.ReadTimeout);
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException
                or UnauthorizedAccessException or TimeoutException)
            {
                // Read failures of these kinds are swallowed, and the test continues with no
                // current servers.
                current = [];
            }

            IReadOnlyList<DnsCandidate> candidates = DnsBenchmark.Candidates(current);
            // Flipped the instant the benchmark returns, so a progress report that
            // is still queued will not rewrite the "Stopped." the user just saw.
            var finished = false;
            var progress = new Progress<(int Done, int Total)>(p =>
            {
                if (Volatile.Read(in finished))
                {
                    return;
                }

                ProgressText = Loc.T(
                    $"Testing DNS servers… {p.Done}/{p.Total} lookups");
            });

            var token = _cts.Token;
            IReadOnlyList<DnsScore> scores = await Background.RunAsync(
                "DNS speed test", c => benchmark.RunAsync(candidates, progress, token));
            Volatile.Write(ref finished, true);

            // Scales the bars against the slowest median, and scores with no median count as 0.
            // For example, medians of 20 and 40 ms give bar values 0.5 and 1.0.
            double max = scores.Max(s => s.MedianMs ?? 0);
            // Picks the first score whose median equals the smallest non-null median, so a tie
            // goes to the earlier score; the result is null when no score has a median.
            DnsScore? winner = scores.FirstOrDefault(s => s.MedianMs is not null
                && s.MedianMs == scores.Where(r => r.MedianMs is not null)
                    .Min(r => r.MedianMs));

            foreach (DnsScore score in scores)
            {
                Results.Add(new DnsResultRow(
                    score.Candidate.Name,
                    score.Text,
                    score.MedianMs is { } m && max > 0 ? m / max : 0,
                    score.Candidate.IsCurrent,
                    ReferenceEquals(score, winner)));
            }

            Verdict = BuildVerdict(scores, winner);
        }
        catch (OperationCanceledException)
        {
            Verdict = Loc.T("Stopped.");
        }
        finally
        {
            ProgressText = string.Empty;
            IsRunning = false;
            // Runs after success, cancellation or any other exception; any other exception still
            // propagates, but only after the state is reset.
            _cts.Dispose();
            _cts = null;
        }
    }

    [RelayCommand(CanExecute = nameof(IsRunning))]
    private void Cancel() => _cts?.Cancel();

    /// <summary>
    /// Picks the best answering current server and chooses among four messages. If the current
    /// server took 32 ms and the fastest 25 ms, the gap of 7 ms is called too small to notice. A
    /// gap of 20 ms gives the longer message.
    /// </summary>
    private static string BuildVerdict(IReadOnlyList<DnsScore> scores, DnsScore? fastest)
    {
        if (fastest is null)
        {
            return Loc.T("No DNS server answered. Check your internet connection.");
        }

        // "Current" is the current provider on one or more adapters.
        var current = scores.Where(s => s.Candidate.IsCurrent && s.MedianMs is not null)
            .OrderBy(s => s.MedianMs)
            .FirstOrDefault();
        if (current is null || ReferenceEquals(current, fastest))
        {
            return current is null
                ? Loc.T($"Fastest here: {fastest.Candidate.Name}.")
                : Loc.T("Your current DNS is the fastest of these. There's no reason to switch.");
        }

        // Both medians are non-null here: the fastest has one, and only current scores that
        // answered are picked.
        var gap = current.MedianMs!.Value - fastest.MedianMs!.Value;
        // The gap is formatted with no decimals, so 9.6 ms shows as "10" but still falls under the
        // 10 ms threshold.
        return gap < 10
            ? Loc.T(
                $"{fastest.Candidate.Name} was {gap:0} ms faster than your current DNS – too small to notice.")
            : Loc.T(
                $"{fastest.Candidate.Name} was {gap:0} ms faster per lookup than your current DNS. Websites may start loading slightly sooner; game ping doesn't change.");
    }
}
