/*
 * Runs a timed test of how often the mouse reports. StartAsync clears any earlier outcome and
 * starts the probe. Then, once per Tick until Duration runs out, it analyses the reports gathered
 * so far to show a live countdown and rate. When the loop ends or throws, it copies the reports,
 * stops the probe, and passes the final analysis to Show, which fills Result, Detail, Tip and
 * IsGood. The delay runs on the injected TimeProvider, so a fake clock can move the test forward.
 * IsRunning gates StartCommand while a test runs.
 */
using GarteVia.Core.Input;
using GarteVia.Core.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>View model for the page that measures how often the mouse reports.</summary>
/// <remarks>
/// It talks to a probe and a clock, both given to it, so it can be tested without a mouse or real
/// waiting.
/// </remarks>
public sealed partial class MousePollingViewModel : ObservableObject
{
    private readonly IMouseReportProbe probe;
    private readonly TimeProvider time;

    public MousePollingViewModel(IMouseReportProbe probe, TimeProvider time)
    {
        this.probe = probe;
        this.time = time;
        // With these defaults the loop runs 5 s / 250 ms = 20 times. Both values are init-only, so
        // a caller can change them at construction.
        Duration = TimeSpan.FromSeconds(5);
        Tick = TimeSpan.FromMilliseconds(250);
        Live = string.Empty;
    }

    public string Title => Loc.T("Mouse polling rate");

    public string Description => Loc.T("How many times a second your mouse reports its movement. Press Start, then keep moving the mouse quickly in circles over this window.");

    public TimeSpan Duration { get; init; }

    public TimeSpan Tick { get; init; }

    public bool HasResult => Result is not null;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    [NotifyPropertyChangedFor(nameof(StartText))]
    public partial bool IsRunning { get; private set; }

    [ObservableProperty]
    public partial string Live { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StartText))]
    [NotifyPropertyChangedFor(nameof(HasResult))]
    public partial string? Result { get; private set; }

    [ObservableProperty]
    public partial string? Detail { get; private set; }

    [ObservableProperty]
    public partial string? Tip { get; private set; }

    [ObservableProperty]
    public partial bool IsGood { get; private set; }

    public string StartText => IsRunning ? Loc.T("Measuring…") : HasResult ? Loc.T("Test again") : Loc.T("Start");

    private bool CanStart() => !IsRunning;

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartAsync()
    {
        Result = null;
        Detail = null;
        Tip = null;
        IsGood = false;

        // If the probe won't start, the method returns before IsRunning is set, so the finally
        // block, and with it Stop, never runs, and only Detail is filled.
        if (!probe.Start())
        {
            Detail = Loc.T("Windows didn't let Combo's Tweaks read the mouse. Try again.");
            return;
        }

        IsRunning = true;
        try
        {
            TimeSpan left = Duration;
            while (left > TimeSpan.Zero)
            {
                // Ceiling rounds up, so the countdown shows 5 at the start and 1 during the last
                // tick (0.25 s left shows 1), never 0.
                string seconds = Math.Ceiling(left.TotalSeconds).ToString(System.Globalization.CultureInfo.CurrentCulture);
                // Each tick re-analyses every report gathered so far, so the live rate can change
                // as more samples arrive.
                PollingResult? current = PollingRate.Analyse(probe.Reports, probe.TicksPerSecond);
                Live = current is null ? Loc.T($"{seconds} s left · keep the mouse moving") : Loc.T($"{seconds} s left · {current.Hz} Hz");

                await Task.Delay(Tick, time);
                // The countdown subtracts Tick instead of measuring elapsed time. If Duration
                // isn't a multiple of Tick, the last wait overshoots: 1 s with 300 ms ticks waits
                // 1.2 s in all.
                left -= Tick;
            }
        }
        finally
        {
            // The reports are copied into a list before Stop is called, and that list is what gets
            // analysed.
            List<long> samples = probe.Reports.ToList();
            probe.Stop();
            IsRunning = false;
            Live = string.Empty;
            Show(PollingRate.Analyse(samples, probe.TicksPerSecond));
        }
    }

    /// <summary>Writes the outcome in words, and whether it's a steady, at-the-setting reading.</summary>
    private void Show(PollingResult? result)
    {
        if (result is null)
        {
            Detail = Loc.T("Not enough movement to measure. Press Start and keep the mouse moving for a few seconds.");
            return;
        }

        Result = $"{result.Hz} Hz";
        // IsGood needs both a steady reading and a recognised setting. An uneven 1000 Hz reading,
        // or a steady one between settings, is not good.
        IsGood = result.Steady && result.Setting is not null;

        Detail = result is not null && result.Setting is int setting
            ? result.Steady ? Loc.T($"Steady: your mouse is set to {setting} Hz.") : Loc.T($"About {setting} Hz, but uneven. Keep the mouse moving quickly and test again.")
            : Loc.T("Between the usual settings (125 to 8000 Hz). Test again, moving the mouse quickly in circles.");

        // A tip appears only for a 125 Hz setting or a setting of 4000 Hz or more. Any other
        // setting, or none, clears it to null.
        Tip = result.Setting switch
        {
            125 => Loc.T("125 Hz is the basic rate. Most gaming mice can report 1000 Hz: set it in your mouse's own app."),
            >= 4000 => Loc.T("At 4000 Hz and above, Windows and some games can't always keep up, so this reading can be lower than the mouse's setting."),
            _ => null,
        };
    }
}
