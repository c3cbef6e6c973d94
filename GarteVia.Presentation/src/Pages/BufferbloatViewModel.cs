/*
 * Runs the bufferbloat measurement for the page and exposes its outcome as bindable text.
 * StartAsync passes the injected pinger, load generator and clock to BufferbloatTest.RunAsync on a
 * worker thread, pinging a fixed address at the chosen interval, and stores the returned
 * BufferbloatResult in Result. Grade, Summary, Explanation, Tip and Speeds are derived from that
 * result and are re-notified whenever it changes. A CancellationTokenSource exists only while a
 * run is in progress and is shared between StartAsync and Cancel. Without a load generator the
 * check cannot start, and without shell actions the link commands do nothing.
 */
using System.Net;
using System.Threading;
using GarteVia.Core.NetworkTests;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarteVia.Core.Localization;
using GarteVia.Presentation.Services;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// Drives the bufferbloat check: the grade, the real numbers, and a one-line
/// verdict. The page never changes anything on this PC, and it says, before the
/// first test, what the check sends and to where.
/// </summary>
public sealed partial class BufferbloatViewModel : ObservableObject
{
    // 1.1.1.1 is Cloudflare's public DNS.
    static readonly IPAddress Target = IPAddress.Parse("1.1.1.1");

    /// <summary>
    /// External bufferbloat and speed test pages, opened by the two link commands below.
    /// </summary>
    static readonly Uri Waveform = new("https://www.waveform.com/tools/bufferbloat");
    static readonly Uri CloudflareSpeed = new("https://speed.cloudflare.com");

    /// <summary>
    /// Dependencies are kept as passed; load and shell may be null, and IsAvailable and
    /// CanOpenLinks report that to the view.
    /// </summary>
    private IPinger pinger;
    private ILoadGenerator load;
    private TimeProvider time;
    /// <summary>
    /// Ping interval override; null selects the 250 ms default in StartAsync.
    /// </summary>
    private TimeSpan? interval;
    private IShellActions shell;
    /// <summary>
    /// Non-null only while StartAsync is running; Cancel reads it, so a cancel after a run has
    /// finished does nothing.
    /// </summary>
    private CancellationTokenSource? _cts;

    public BufferbloatViewModel(
        IPinger pinger, ILoadGenerator load, TimeProvider time,
        TimeSpan? interval = null, IShellActions? shell = null)
    {
        this.pinger = pinger;
        this.load = load;
        this.time = time;
        this.interval = interval;
        this.shell = shell;

        RouterGuide =
        [
            new("OpenWrt",
                Loc.T("Install luci-app-sqm, choose cake with the layer_cake script (it honours game priority marks) and enter both speeds.")),
            new("UniFi",
                Loc.T("Settings › Internet › your connection › Smart Queues: on, with your speeds.")),
            new("eero",
                Loc.T("Settings › Network settings › Optimize for Conferencing and Gaming.")),
            new("ASUS (Asuswrt-Merlin)",
                Loc.T("Adaptive QoS › QoS › QoS type: Cake, with your speeds.")),
            new("pfSense, OPNsense",
                Loc.T("Traffic shaping: FQ-CoDel limiters for download and upload.")),
            new("Firewalla",
                Loc.T("Smart Queue: on.")),
            new("Xfinity (DOCSIS 3.1)",
                Loc.T("Built into the gateway and the network: nothing to switch on.")),
            new(Loc.T("Other routers"),
                Loc.T("Many have none. Look for SQM, Smart Queue, fq_codel or cake; a router that has it is the real fix.")),
        ];
    }

    /// <summary>
    /// The whole check depends on the load generator; CanStart returns false while this is false.
    /// </summary>
    public bool IsAvailable => load != null;

    /// <summary>
    /// The links are opened by the shell; when there is none the links are just
    /// not offered.
    /// </summary>
    public bool CanOpenLinks => shell != null;

    /// <summary>
    /// Empty when there is no load generator, because there is then no load.Endpoint to name.
    /// </summary>
    public string Endpoint => load != null
        ? Loc.T($"Pings go to 1.1.1.1 (Cloudflare). Test traffic goes to {load.Endpoint}. Nothing is sent until you press Start. Uses about 100–300 MB.")
        : string.Empty;

    /// <summary>What this check is, in one sentence a home user can say back.</summary>
    public string Intro => Loc.T("Measures your ping with nothing running, then while downloading and while uploading, and grades the difference from A to F.");

    public string WhatIs => Loc.T("When your connection is busy, your router can queue game packets behind downloads and streams, so ping jumps. That's bufferbloat, and it's fixed on the router (smart queue management), not on the PC.");

    /// <summary>What to say to the router, and the speed to give it.</summary>
    public string RouterIntro => Loc.T("Turn on smart queue management (SQM) and set it to about 85–90 % of the speeds this test measured. Then run the test again.");

    /// <summary>What to switch on, per router.</summary>
    public IReadOnlyList<RouterGuideRow> RouterGuide { get; }

    /// <summary>
    /// The null-conditional call makes this a no-op without a shell, in line with CanOpenLinks
    /// being false.
    /// </summary>
    [RelayCommand]
    private void OpenWaveform() => shell?.OpenWebsite(Waveform);

    /// <summary>
    /// Same as OpenWaveform: nothing happens when no shell was given.
    /// </summary>
    [RelayCommand]
    private void OpenCloudflare() => shell?.OpenWebsite(CloudflareSpeed);

    /// <summary>
    /// Changing IsRunning re-checks both commands, so Start and Cancel are never enabled at the
    /// same time.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StartCommand)), NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    public partial bool IsRunning { get; private set; }

    [ObservableProperty]
    public partial string Status { get; private set; } = string.Empty;

    /// <summary>
    /// Every property derived from Result is listed here; a new derived property must be added too,
    /// or the view will not refresh it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasResult), nameof(Grade), nameof(Summary), nameof(Explanation), nameof(Tip), nameof(Speeds), nameof(HasSpeeds))]
    public partial BufferbloatResult? Result { get; private set; }

    /// <summary>The measured speeds, for the card that lets the user copy them.</summary>
    public string? Speeds => Result?.Speeds;

    public bool HasSpeeds => Speeds != null;

    public bool HasResult => Result != null;
    public string Grade => Result?.Grade ?? string.Empty;

    /// <summary>
    /// Result formats its own numbers through Ms, so a missing measurement shows as a dash instead
    /// of a number.
    /// </summary>
    public string Summary => Result?.Summary(Ms) ?? string.Empty;
    public string Explanation => Result?.Explanation ?? string.Empty;
    public string Tip => Result?.Tip ?? string.Empty;

    /// <summary>
    /// Rounds to whole milliseconds, for example 23.6 becomes "24 ms"; null becomes an en dash.
    /// </summary>
    private static string Ms(double? v) => v is { } n ? Loc.T($"{n:0} ms") : "–";

    private bool CanStart() => IsAvailable && !IsRunning;

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartAsync()
    {
        // Set before any await so the Start command is disabled at once, which blocks a second
        // concurrent run.
        IsRunning = true;
        // Clears the previous grade; if the run is cancelled, the page is left with no result
        // rather than an old one.
        Result = null;
        _cts = new CancellationTokenSource();
        try
        {
            // Progress<T> posts reports to the context it was created on, so building it here
            // makes Status change on the UI thread even though the test reports from a worker
            // thread.
            var progress = new Progress<string>(s => Status = s);
            var interval = this.interval ?? TimeSpan.FromMilliseconds(250);
            // Task.Run keeps the measurement off the UI thread; both calls get the token, so a
            // cancel before the work starts also ends the await.
            Result = await Task.Run(() => BufferbloatTest.RunAsync(
                pinger, load, Target, interval, time, progress, _cts.Token), _cts.Token);
            Status = Loc.T("Finished.");
        }
        catch (OperationCanceledException)
        {
            // Only cancellation is handled here; any other exception propagates to the command
            // once the finally block has reset state.
            Status = Loc.T("Stopped.");
        }
        finally
        {
            // Runs on success, cancel or error: it re-enables Start and disposes the token source,
            // and nulling it makes a later Cancel do nothing.
            IsRunning = false;
            _cts.Dispose();
            _cts = null;
        }
    }

    [RelayCommand(CanExecute = nameof(IsRunning))]
    private void Cancel() => _cts?.Cancel();
}
