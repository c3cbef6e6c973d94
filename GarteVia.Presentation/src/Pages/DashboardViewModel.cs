using System.Globalization;
using System.Runtime.InteropServices;
using GarteVia.Core;
using GarteVia.Core.Engine;
using GarteVia.Core.Hardware;
using GarteVia.Core.Localization;
using GarteVia.Core.Monitoring;
using GarteVia.Core.Profiles;
using GarteVia.Core.Resources;
using GarteVia.Core.Startup;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Cards;
using GarteVia.Presentation.QuickOptimise;
using GarteVia.Presentation.Services;
using GarteVia.Presentation.Upgrade;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// The Home page: the first thing someone sees, so it explains Combo's Tweaks before it
/// asks anything: what the app is, what it found about this PC, what has already been
/// applied to it and what it is still checking.
/// </summary>
public sealed partial class DashboardViewModel : PageViewModel
{
    private const int MaxLiveFailures = 5;

    private readonly ISystemSnapshot _system;
    private readonly TweakCardStore _cards;
    private readonly TweakEngine _engine;
    private readonly IFeatureGate _licence;

    /// <summary>
    /// How many samples the live counters keep. A minute at one a second.
    /// </summary>
    private readonly UsageHistory _history = new(60);

    /// <summary>
    /// The background loop that keeps the live counters going, if it is running.
    /// Cancelled when the Home page is left.
    /// </summary>
    private CancellationTokenSource? _live;

    private readonly ChristmasViewModel? _christmas;
    private readonly BusyProgramsViewModel? _busy;
    private bool _hasBackupFile;
    private readonly QuickOptimiseRecord? _quickRecord;

    public DashboardViewModel(ISystemSnapshot system, TweakCardStore cards, TweakEngine engine, IFeatureGate licence)
    {
        ArgumentNullException.ThrowIfNull(cards);
        _system = system;
        _cards = cards;
        _engine = engine;
        _licence = licence;

        Quickstart =
        [
            new QuickstartItem("backup", Loc.T("Create a backup"), Loc.T("A restore point you can go back to"), "backups"),
            new QuickstartItem("tweak", Loc.T("Turn on a tweak"), Loc.T("Pick a Safe tweak and switch it on"), "general"),
            new QuickstartItem("clean", Loc.T("Clean temporary files"), Loc.T("Free up space with the System Cleaner"), "debloat"),
            new QuickstartItem("bloat", Loc.T("Remove apps you don't use"), Loc.T("Uninstall built-in Windows apps"), "debloat"),
            new QuickstartItem("app", Loc.T("Optimise an app"), Loc.T("Discord, Steam, Chrome and others"), "general"),
            new QuickstartItem("scan", Loc.T("Run Smart System Detection"), Loc.T("Check your PC's settings in one scan"), "detect"),
        ];

        // Both store events recompute the tiles and counts, so Home follows changes made on other
        // pages.
        cards.Refreshed += (_, _) => Refresh();
        cards.PlanChanged += (_, _) => Refresh();
        Refresh();
    }

    /// <summary>
    /// The clock and time zone the page's times are read from.
    /// </summary>
    public TimeProvider Time { get; init; } = TimeProvider.System;

    /// <summary>
    /// The seasonal view model; its greeting, when it has one, is the header's.
    /// </summary>
    public ChristmasViewModel? Christmas
    {
        get => _christmas;
        init
        {
            _christmas = value;
            if (value is not null)
            {
                // The header text is derived, so it is raised again whenever the seasonal greeting
                // changes.
                value.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(ChristmasViewModel.HomeGreeting))
                    {
                        OnPropertyChanged(nameof(HeaderTitle));
                    }
                };
            }
        }
    }

    public override string Key => "dashboard";

    public override string Title => Loc.T("Home");

    public override string Icon => "house";

    /// <summary>
    /// The greeting in the page header: the seasonal one if there is one, else the usual greeting.
    /// </summary>
    public override string HeaderTitle => Christmas?.HomeGreeting ?? Greeting;

    /// <summary>
    /// The first name, for the greeting.
    /// </summary>
    public string? FirstNameForGreeting => FirstName;

    public override string Subtitle => Loc.T("Your PC at a glance, and the quickest ways to make it faster.");

    /// <summary>
    /// A first name to greet with, used in place of the Windows user name.
    /// </summary>
    public string? UserFirstName { get; init; }

    /// <summary>
    /// The profiles page.
    /// </summary>
    public ProfilesViewModel? Profiles { get; init; }

    /// <summary>
    /// The welcome line.
    /// </summary>
    public string Greeting
    {
        get
        {
            string? name = FirstName;
            return name is null ? Loc.T("Welcome back!") : Loc.T($"Welcome back, {name}!");
        }
    }

    /// <summary>
    /// The line under the greeting: what Combo's Tweaks is for.
    /// </summary>
    public string WelcomeLine => Loc.T("Ready to boost your PC?");

    /// <summary>
    /// The promise that nothing changes without the user, and that every change can be undone.
    /// </summary>
    public string SafetyLine => Loc.T(
        "Nothing changes until you turn it on. Every change is backed up first and can be undone.");

    /// <summary>
    /// The first name for the greeting: the configured one, else the part of the signed-in
    /// Windows user name after the domain.
    /// </summary>
    private string? FirstName
    {
        get
        {
            if (UserFirstName is { Length: > 0 } configured)
            {
                return configured;
            }

            string? session = _system.Current.Session.InteractiveUserName;
            // Keeps what follows the last backslash, so "DOMAIN\name" gives "name". A name with no
            // backslash gives LastIndexOf -1, so the slice starts at 0 and keeps the whole name.
            return session is { Length: > 0 } ? session[(session.LastIndexOf('\\') + 1)..] : null;
        }
    }

    /// <summary>
    /// Where to send questions, bug reports and help requests.
    /// </summary>
    public string SupportEmail => ProductInfo.SupportEmail;

    /// <summary>
    /// The settings on disk, where a new restore point's time is recorded.
    /// </summary>
    public SettingsStore? Settings { get; init; }

    /// <summary>
    /// Opens email and shortcuts.
    /// </summary>
    public IShellActions? Shell { get; init; }

    /// <summary>
    /// The live usage counters. Null when the running Windows has no provider.
    /// </summary>
    public ISystemUsage? Usage { get; init; }

    /// <summary>
    /// Tells when the window is usable, so the counters can stop when nothing is watching.
    /// </summary>
    public IWindowActivity? Window { get; init; }

    /// <summary>
    /// True when the counters should read the PC: no window to ask about, or the window
    /// active and not minimised.
    /// </summary>
    private bool WindowInFront => Window is null || (Window.IsActive && !Window.IsMinimized);

    /// <summary>
    /// Countdowns for programs that are running but not showing anything.
    /// </summary>
    public BusyProgramsViewModel? Busy
    {
        get => _busy;
        init
        {
            _busy = value;
            if (value is not null)
            {
                // The countdowns ask this page whether the window is in front and navigate through
                // it.
                value.InFront = () => WindowInFront;
                value.Navigate = RequestNavigate;
            }
        }
    }

    public string? Changelog { get; init; }

    [RelayCommand]
    private void EmailSupport() => Shell?.OpenMail(ProductInfo.SupportEmail);

    [RelayCommand]
    private void GetHelp() => RequestNavigate("about");

    /// <summary>
    /// Opens the short welcome page again.
    /// </summary>
    [RelayCommand]
    private void ShowWelcome() => RequestNavigate("welcome");

    /// <summary>
    /// Opens what a tile links to: its shortcut if the catalogue has one, else its page.
    /// </summary>
    [RelayCommand]
    private void OpenTileLink(InfoTile? tile)
    {
        if (tile?.ShortcutId is { } id && ResourceCatalog.Shortcut(id) is { } shortcut)
        {
            Shell?.OpenShortcut(shortcut);
            return;
        }

        if (tile?.PageKey is { } page)
        {
            RequestNavigate(page);
        }
    }

    /// <summary>
    /// Opens the profiles page.
    /// </summary>
    [RelayCommand]
    private void OpenProfiles() => RequestNavigate("profiles");

    /// <summary>
    /// Opens the page for one "getting started" step.
    /// </summary>
    [RelayCommand]
    private void OpenStep(QuickstartItem? item)
    {
        if (item is not null)
        {
            RequestNavigate(item.PageKey);
        }
    }

    /// <summary>
    /// What the page says about the backups on this PC.
    /// </summary>
    [ObservableProperty]
    public partial string BackupsText { get; private set; } = Loc.T("Checking your backups…");

    /// <summary>
    /// Windows' restore point catalogue, counted with the backup files.
    /// </summary>
    public IRestorePointCatalog? RestorePoints { get; init; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BackupCountText))]
    public partial int? BackupCount { get; private set; }

    /// <summary>
    /// The backup count as text, or a dash before it is known.
    /// </summary>
    public string BackupCountText => BackupCount?.ToString(CultureInfo.CurrentCulture) ?? "–";

    /// <summary>
    /// One line under the backup count: how many changes the backups can undo.
    /// </summary>
    [ObservableProperty]
    public partial string BackupsDetail { get; private set; } = Loc.T("Checking your backups…");

    /// <summary>
    /// True while a restore point is being made, so the button cannot be pressed twice and
    /// the page says something is happening instead of nothing at all.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreateBackupCommand))]
    public partial bool IsCreatingBackup { get; private set; }

    /// <summary>
    /// Guard for the "make a backup" button.
    /// </summary>
    private bool CanCreateBackup() => !IsCreatingBackup;

    /// <summary>
    /// Makes a restore point straight away, for someone who wants a safety net before the
    /// changes the app is about to make. Done on a worker thread, because the snapshot
    /// service can take a minute and the page must not freeze while it waits.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCreateBackup))]
    private async Task CreateBackupAsync()
    {
        IsCreatingBackup = true;
        BackupsText = Loc.T("Creating a restore point… (this can take a minute)");
        BackupsDetail = Loc.T("Creating a restore point… this can take a minute");

        string? failure;
        try
        {
            failure = await Services.Background.RunAsync(
                "Creating a restore point",
                ct => _engine.CreateRestorePointNowAsync("Combo's Tweaks - manual restore point", ct));
        }
        finally
        {
            // Cleared in finally so the button comes back even when the background run throws.
            IsCreatingBackup = false;
        }

        // Only a restore point that was made is recorded.
        if (failure is null)
        {
            SettingsStore? store = Settings;
            // The stored settings are loaded fresh and copied with only the time changed, so other
            // saved settings are kept.
            store?.Save(store.Load() with { RestorePointCreatedUtc = DateTimeOffset.UtcNow });
        }

        // The counts are re-read before the result message is set. Otherwise RefreshBackupsAsync
        // would overwrite the message with the plain count text.
        await RefreshBackupsAsync();

        if (failure is not null)
        {
            BackupsText = BackupsDetail = Loc.T($"No restore point was created: {failure}");
            return;
        }

        // The time comes from Time rather than the system clock, so the shown time can be
        // controlled; "t" gives the short time in the app's date culture.
        string when = TimeZoneInfo.ConvertTime(Time.GetUtcNow(), Time.LocalTimeZone)
            .ToString("t", Loc.DateCulture);
        BackupsText = BackupsDetail = Loc.T($"Restore point created at {when}. You'll find it in Backups & Fixes.");
    }

    /// <summary>
    /// Counts the backup files and Windows' restore points, and says what they can undo.
    /// </summary>
    private async Task RefreshBackupsAsync()
    {
        try
        {
            // Reading the backup list is a disk search and a catalogue query; off the UI
            // thread so a slow PC or a busy network drive cannot freeze the page. Bounded
            // too, in case either stops answering.
            var (files, catalogued) = await Services.Background.RunAsync(
                "Reading backups",
                () =>
                {
                    IReadOnlyList<BackupFileInfo> files = _engine.ListBackups();
                    int catalogued;
                    try
                    {
                        // A missing catalogue counts as zero restore points.
                        catalogued = RestorePoints?.List().Count ?? 0;
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or
                        UnauthorizedAccessException or COMException)
                    {
                        // The catalogue is a second opinion. Working out that it would not
                        // answer must not be what stops the backup count being shown.
                        catalogued = 0;
                    }

                    return (files, catalogued);
                },
                Services.Background.ReadTimeout);

            int outstanding = files.Sum(b => b.Outstanding);
            // Backup files and Windows restore points are counted together. For example, 2 files
            // and 3 restore points give 5.
            BackupCount = files.Count + catalogued;

            BackupsText = files.Count > 0
                ? Loc.T($"{Loc.T(files.Count, $"{files.Count} Combo's Tweaks backup file", $"{files.Count} Combo's Tweaks backup files")}" +
                  $", {Loc.T(outstanding, $"{outstanding} change you can undo", $"{outstanding} changes you can undo")}.")
                : Loc.T("No Combo's Tweaks backups yet. One is made automatically before every change.");

            // Windows' own restore points, if there are any: the other kind of "something
            // to go back to", and not what the files above are counted in.
            if (catalogued > 0)
            {
                BackupsText += " " + Loc.T(catalogued, $"{catalogued} restore point.", $"{catalogued} restore points.");
            }

            BackupsDetail = files.Count + catalogued > 0
                ? Loc.T(outstanding, $"Backups found · {outstanding} change you can undo",
                    $"Backups found · {outstanding} changes you can undo")
                : Loc.T("One is made automatically before every change.");

            // Read by UpdateQuickstart, so it must be set before that call.
            _hasBackupFile = files.Count > 0;
            UpdateQuickstart();
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or
            UnauthorizedAccessException or InvalidOperationException)
        {
            BackupsText = Loc.T("Backups couldn't be read right now.");
            BackupsDetail = BackupsText;
        }
    }

    /// <summary>
    /// True when there is a usage source to read; the counters are not shown otherwise.
    /// </summary>
    public bool HasUsage => Usage is not null;

    /// <summary>
    /// The live counter readings, oldest first.
    /// </summary>
    [ObservableProperty]
    public partial IReadOnlyList<UsageSample> UsageSamples { get; private set; } = [];

    /// <summary>
    /// The three counter badges above the chart.
    /// </summary>
    [ObservableProperty]
    public partial string CpuText { get; private set; } = Loc.T("CPU –");

    [ObservableProperty]
    public partial string GpuText { get; private set; } = Loc.T("GPU –");

    [ObservableProperty]
    public partial string RamText { get; private set; } = Loc.T("RAM –");

    /// <summary>
    /// The series the chart is drawing, with one radio per series.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCpuSeries), nameof(IsGpuSeries), nameof(IsRamSeries), nameof(ChartTitle))]
    public partial UsageSeries Series { get; set; }

    /// <summary>
    /// The chart's values depend on the series, so they are rebuilt when it changes.
    /// </summary>
    partial void OnSeriesChanged(UsageSeries value) => UpdateChart();

    /// <summary>
    /// True when the chart shows the processor. The radios bind here, one each, so only
    /// the one that was picked turns on.
    /// </summary>
    public bool IsCpuSeries
    {
        get => Series == UsageSeries.Cpu;
        set
        {
            // A radio turning off is ignored; only the one being turned on sets the series, and
            // the others follow from their getters.
            if (value)
            {
                Series = UsageSeries.Cpu;
            }
        }
    }

    public bool IsGpuSeries
    {
        get => Series == UsageSeries.Gpu;
        set
        {
            if (value)
            {
                Series = UsageSeries.Gpu;
            }
        }
    }

    public bool IsRamSeries
    {
        get => Series == UsageSeries.Ram;
        set
        {
            if (value)
            {
                Series = UsageSeries.Ram;
            }
        }
    }

    /// <summary>
    /// What the chart is of: the named device for a graphics chart, so it reads as that
    /// card and not just "GPU".
    /// </summary>
    public string ChartTitle => Series switch
    {
        UsageSeries.Gpu => GpuName,
        UsageSeries.Ram => Loc.T($"Memory · {_system.Current.Memory.TotalGb:0.#} GB"),
        _ => _system.Current.Cpu.Name is { Length: > 0 } cpu ? DeviceNames.Plain(cpu) : Loc.T("Processor"),
    };

    /// <summary>
    /// The first gaming graphics card's name, for the chart title.
    /// </summary>
    private string GpuName
    {
        get
        {
            GpuInfo? gpu = DeviceNames.GamingGpu(_system.Current.Gpus);
            return gpu is null ? Loc.T("Graphics") : DeviceNames.Plain(gpu.Name);
        }
    }

    /// <summary>
    /// What the chart draws, in percent, oldest first.
    /// </summary>
    [ObservableProperty]
    public partial IReadOnlyList<double?> ChartValues { get; private set; } = [];

    /// <summary>
    /// The chart's own big figure, on top of the line.
    /// </summary>
    [ObservableProperty]
    public partial string ChartValueText { get; private set; } = "–";

    /// <summary>
    /// A line explaining a chart with nothing to draw in it, so a flat line is not read
    /// as a broken chart. Null when the chart has something to show.
    /// </summary>
    [ObservableProperty]
    public partial string? ChartNote { get; private set; }

    public override async Task OnShownAsync()
    {
        // The tiles first, so they never wait on a sample.
        Refresh();

        // Tell the seasonal extras that Home is in view.
        if (Christmas is { } christmas)
        {
            christmas.HomeInView = true;
            christmas.Tick();
        }

        StartLive();

        // The start-up time loads on its own; the tiles are refreshed when it arrives.
        _ = ShowBootTimeAsync();

        // The backup count reads the backups' folders off the UI thread.
        await RefreshBackupsAsync();
    }

    /// <summary>
    /// The plain-language summary of the last start-up and the usual one.
    /// </summary>
    public BootTimeViewModel? BootTime { get; init; }

    private async Task ShowBootTimeAsync()
    {
        // Loads only when there is no summary yet, and refreshes the tiles only if one arrived.
        if (BootTime is { HasSummary: false } boot)
        {
            await boot.LoadAsync();
            if (boot.HasSummary)
            {
                Refresh();
            }
        }
    }

    /// <summary>
    /// Stops the counters, so nothing keeps reading after the user has moved on.
    /// </summary>
    public override void OnHidden()
    {
        if (Christmas is { } christmas)
        {
            christmas.HomeInView = false;
        }

        StopLive();

        // The countdowns stop once they can't be seen.
        Busy?.Stop();
    }

    /// <summary>
    /// Starts the live counters, which run until the page is left.
    /// </summary>
    private void StartLive()
    {
        ISystemUsage? usage = Usage;
        // A second start while the loop runs is ignored, so there is only ever one loop.
        if (usage is null || _live is not null)
        {
            return;
        }

        var cts = new CancellationTokenSource();
        _live = cts;
        _ = LiveLoopAsync(usage, cts.Token);
    }

    private void StopLive()
    {
        // Cancel comes before Dispose so the loop sees the cancellation.
        _live?.Cancel();
        _live?.Dispose();
        _live = null;
    }

    /// <summary>
    /// Reads the counters once a second, waiting while the window is not in front. Stops after
    /// <see cref="MaxLiveFailures"/> failed readings in a row, so a broken counter is not asked forever.
    /// </summary>
    private async Task LiveLoopAsync(ISystemUsage usage, CancellationToken ct)
    {
        int failures = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                if (Window is not null)
                {
                    await WhenInFrontAsync(ct);
                }

                try
                {
                    // Read off the UI thread; the sample is added back on it.
                    AddSample(await Task.Run(usage.Sample, ct));
                    failures = 0;
                }
                catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or COMException)
                {
                    if (++failures >= MaxLiveFailures)
                    {
                        return;
                    }
                }

                await Task.Delay(TimeSpan.FromSeconds(1), Time, ct);
            }
        }
        catch (OperationCanceledException)
        {
            // Leaving the page cancels the loop; nothing to report.
        }
    }

    /// <summary>
    /// Waits until the window is active and not minimised.
    /// </summary>
    private async Task WhenInFrontAsync(CancellationToken ct)
    {
        IWindowActivity activity = Window!;
        // Continuations run asynchronously, so the loop does not resume inside the window's
        // Changed handler.
        var inFront = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void Changed(object? sender, EventArgs e)
        {
            if (WindowInFront)
            {
                inFront.TrySetResult();
            }
        }

        // Subscribed before the check, so a change between the check and the wait is not missed.
        activity.Changed += Changed;
        try
        {
            if (!WindowInFront)
            {
                // WaitAsync lets cancellation end the wait even if the window never comes to the
                // front.
                await inFront.Task.WaitAsync(ct);
            }
        }
        finally
        {
            activity.Changed -= Changed;
        }
    }

    /// <summary>
    /// Adds a counter reading. Public so it can be driven without a runtime window: a
    /// test feeds samples in and checks what the page shows.
    /// </summary>
    public void AddSample(UsageSample sample)
    {
        ArgumentNullException.ThrowIfNull(sample);

        _history.Add(sample);
        UsageSamples = _history.Samples;

        // After Add the history holds at least this sample, so [^1] always exists.
        UsageSample latest = UsageSamples[^1];
        CpuText = Loc.T($"CPU {latest.CpuPercent:0} %");
        GpuText = latest.GpuPercent is { } gpu ? Loc.T($"GPU {gpu:0} %") : Loc.T("GPU –");
        // Bytes are divided by 1,073,741,824 (2^30) to give GB. For example, 8,589,934,592 used of
        // 17,179,869,184 reads "8.0 of 16 GB". When the total is zero, only the percentage is
        // shown.
        RamText = latest.RamTotalBytes > 0
            ? Loc.T($"RAM {latest.RamUsedBytes / 1_073_741_824.0:0.0} of {latest.RamTotalBytes / 1_073_741_824.0:0} " +
                    $"GB ({latest.RamPercent:0} %)")
            : Loc.T($"RAM {latest.RamPercent:0} %");

        UpdateChart();
    }

    /// <summary>
    /// Recomputes what the chart shows from the readings. Run when a reading lands, and
    /// when the series being charted changes.
    /// </summary>
    private void UpdateChart()
    {
        IReadOnlyList<UsageSample> samples = UsageSamples;

        IReadOnlyList<double?> values = Series switch
        {
            UsageSeries.Gpu => [.. samples.Select(s => s.GpuPercent)],
            UsageSeries.Ram => [.. samples.Select(s => (double?)s.RamPercent)],
            _ => [.. samples.Select(s => (double?)s.CpuPercent)],
        };
        ChartValues = values;

        // The big figure next to the line: the latest reading.
        double? last = ChartValues.Count > 0 ? ChartValues[^1] : null;
        ChartValueText = last is { } value ? $"{value:0} %" : "–";

        // A line of nulls is explained only when there is at least one sample and none of them has
        // a GPU value, so an empty history shows no note.
        ChartNote = Series == UsageSeries.Gpu && samples.Count > 0 && samples.All(s => s.GpuPercent is null)
            ? Loc.T("Windows doesn't report graphics card use on this PC.")
            : null;
    }

    /// <summary>
    /// "What to do first, if you are new here."
    /// </summary>
    public IReadOnlyList<QuickstartItem> Quickstart { get; }

    /// <summary>
    /// The line that goes with the getting-started steps.
    /// </summary>
    [ObservableProperty]
    public partial string QuickstartText { get; private set; } = string.Empty;

    /// <summary>
    /// Ticks the getting-started steps this PC has already done, from the backups, the cards and
    /// the saved settings, and counts them for the line under the steps.
    /// </summary>
    private void UpdateQuickstart()
    {
        AppSettings? saved = Settings?.Load();
        foreach (QuickstartItem item in Quickstart)
        {
            item.IsDone = item.Id switch
            {
                "backup" => _hasBackupFile || saved?.RestorePointCreatedUtc is not null,
                "tweak" => _cards.AppliedCount > 0,
                "clean" => saved?.CleanerLastRunUtc is not null,
                "scan" => saved?.SmartScanUtc is not null,
                _ => item.IsDone,
            };
        }

        int done = Quickstart.Count(i => i.IsDone);
        QuickstartText = Loc.T($"{done} of {Quickstart.Count} steps done");
    }

    /// <summary>
    /// The newest release's notes, for the welcome card.
    /// </summary>
    public WhatsNewInfo? WhatsNew => Services.WhatsNew.Parse(Changelog, 6);

    /// <summary>
    /// True when there is a list to show.
    /// </summary>
    public bool HasWhatsNew => WhatsNew?.Lines is { Count: > 0 };

    /// <summary>
    /// The version's heading.
    /// </summary>
    public string WhatsNewVersion => WhatsNew is { } info
        ? Loc.T($"Version {info.Version.Replace("[", string.Empty, StringComparison.Ordinal).Replace("]", string.Empty, StringComparison.Ordinal)}")
        : string.Empty;

    /// <summary>
    /// The Home what's-new strip: the newest release's highlights, each with its own artwork.
    /// </summary>
    public IReadOnlyList<WhatsNewCard> WhatsNewCards =>
        [.. Services.WhatsNew.Highlights(Changelog, Art.Length, 120)
            .Select((h, i) => new WhatsNewCard(h.Title, h.Text, Art[i % Art.Length]))];

    private static readonly string[] Art = ["CtArtAurora", "CtArtRings", "CtArtBars"];

    /// <summary>
    /// The system at a glance.
    /// </summary>
    [ObservableProperty]
    public partial IReadOnlyList<InfoTile> Tiles { get; private set; } = [];

    /// <summary>
    /// "N tweaks applied by Combo's Tweaks / M already set by Windows", the line under the
    /// dashboard, and the same figures as the numbers the home page's "Applied already"
    /// card shows.
    /// </summary>
    [ObservableProperty]
    public partial string AppliedSummary { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial int AppliedCount { get; private set; }

    [ObservableProperty]
    public partial int AlreadySetCount { get; private set; }

    [ObservableProperty]
    public partial string AlreadySetText { get; private set; } = "–";

    [ObservableProperty]
    public partial string AlreadySetHint { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial string QuickOptimiseSubtitle { get; private set; } = string.Empty;

    /// <summary>
    /// The connection-ping panel, which lives on this page rather than on its own.
    /// </summary>
    public PingTestViewModel? PingTest { get; init; }

    /// <summary>
    /// Opens the Quick Optimise page.
    /// </summary>
    [RelayCommand]
    private void QuickOptimise() => RequestNavigate("quick-optimise");

    /// <summary>
    /// The record of what Quick Optimise applied; Home refreshes when it changes.
    /// </summary>
    public QuickOptimiseRecord? QuickRecord
    {
        get => _quickRecord;
        init
        {
            _quickRecord = value;
            if (value is not null)
            {
                value.Changed += (_, _) => Refresh();
            }
        }
    }

    // What Home says about Quick Optimise, recomputed on Refresh and read by the bindings:
    // it makes the same picks the page does, so the two screens say the same thing.
    [ObservableProperty]
    public partial bool HasQuickStatus { get; private set; }

    [ObservableProperty]
    public partial string QuickTitle { get; private set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasQuickCount))]
    public partial string? QuickCount { get; private set; }

    public bool HasQuickCount => QuickCount is not null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasQuickPill))]
    public partial string? QuickPill { get; private set; }

    public bool HasQuickPill => QuickPill is not null;

    [ObservableProperty]
    public partial string QuickLine { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial string QuickIcon { get; private set; } = "rocket";

    [ObservableProperty]
    public partial bool QuickIsNeutral { get; private set; } = true;

    [ObservableProperty]
    public partial bool QuickIsSuccess { get; private set; }

    [ObservableProperty]
    public partial bool QuickIsWarning { get; private set; }

    [ObservableProperty]
    public partial bool QuickIsAccent { get; private set; }

    [ObservableProperty]
    public partial bool QuickShowsOptimise { get; private set; }

    [ObservableProperty]
    public partial bool QuickShowsView { get; private set; }

    [ObservableProperty]
    public partial bool QuickShowsReview { get; private set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UndoQuickOptimiseCommand))]
    public partial bool QuickShowsUndo { get; private set; }

    /// <summary>
    /// Whether the side rail's "Quick Optimise" entry is shown.
    /// </summary>
    [ObservableProperty]
    public partial bool ShowPageQuickOptimise { get; private set; } = true;

    /// <summary>
    /// The Home tile's toggle: on when Quick Optimise has something applied.
    /// </summary>
    [ObservableProperty]
    public partial bool QuickOptimiseChecked { get; private set; }

    /// <summary>
    /// Recomputes the system tiles. Public so it can be exercised without a window.
    /// </summary>
    public void Refresh()
    {
        SystemInfo current = _system.Current;
        // Physical GPUs only; if there are none, the first reported GPU stands in, and the null
        // check drops it again when the list is empty. Discrete cards sort first, so "gpu" below
        // is the one whose driver version is shown. With one integrated and one discrete card the
        // tile reads "Discrete + Integrated".
        var gpus = current.Gpus.Where(g => g.IsPhysical).DefaultIfEmpty(current.Gpus.FirstOrDefault()).Where(g => g is not null).OrderByDescending(g => g!.IsDiscrete).ToList();
        GpuInfo? gpu = gpus.FirstOrDefault();
        string? gpuDriver = gpu?.DriverVersion;

        IReadOnlyList<InfoTile> tiles =
        [
            new(Loc.T("Processor"), DeviceNames.Plain(current.Cpu.Name),
                "circuit-board", Loc.T($"{current.Cpu.Cores} cores · {current.Cpu.Threads} threads"), PageKey: null),
            new(Loc.T("Graphics"), gpus.Count > 0 ? string.Join(" + ", gpus.Select(g => DeviceNames.Plain(g.Name))) : Loc.T("Unknown"),
                "video", gpuDriver is null ? null : Loc.T($"Driver {(gpu!.Vendor is GpuVendor.Nvidia ? HardwareAdvice.NvidiaVersion(gpuDriver) ?? gpuDriver : gpuDriver)}"), PageKey: null),
            new(Loc.T("Memory"), Memory(current.Memory), "memory-stick", null, PageKey: null),
            new("Windows", current.Os.FriendlyName, "app-window", null, "windowsupdate"),
            new(Loc.T("PC type"), current.FormFactor switch
            {
                FormFactor.Desktop => Loc.T("Desktop"),
                FormFactor.Laptop => Loc.T("Laptop"),
                _ => Loc.T("Unknown (treated as a laptop)"),
            }, "monitor", null, PageKey: null),
            new(Loc.T("Power plan"), current.Power.ActiveSchemeName ?? Loc.T("Unknown"), "Battery024", null, PageKey: null),
            // The start-up time, when the event log has one.
            .. BootTime?.Summary is { } boot
                ? [new InfoTile(Loc.T("Start-up time"), BootTimes.Text(boot.Last.Total), "timer",
                    Loc.T($"Last start · typical {BootTimes.Text(boot.Typical)}"), null, "startup",
                    Loc.T("Startup apps"))]
                : (IReadOnlyList<InfoTile>)[],
            new(Loc.T("Plan"), PlanLabels.For(_licence), "key-round", ProductInfo.Version, PageKey: null),
        ];
        Tiles = tiles;

        AppliedCount = _cards.AppliedCount;
        AlreadySetCount = _cards.AlreadySetCount;
        // The already-set figure is only complete when every card has been checked. While cards
        // are checked only as their pages open, the count is shown as a dash.
        bool known = !_cards.CheckOnlyWhatIsShown || _cards.AllChecked;
        AlreadySetText = known ? _cards.AlreadySetCount.ToString(CultureInfo.CurrentCulture) : "–";
        AlreadySetHint = known
            ? Loc.T("Tweaks Windows already has set the way Combo's Tweaks would.")
            : Loc.T("Counted once every page has been opened: each page checks its own tweaks when you open it, so starting Combo's Tweaks stays light.");
        AppliedSummary = known
            ? Loc.T($"Applied by Combo's Tweaks: {_cards.AppliedCount} · Already set by Windows: {_cards.AlreadySetCount}")
            : Loc.T($"Applied by Combo's Tweaks: {_cards.AppliedCount} · Already set by Windows: not counted yet");

        // Quick Optimise's status.
        RefreshQuickStatus(current);

        UpdateQuickstart();
        // The chart title reads the same system info, so it is raised whenever the tiles are.
        OnPropertyChanged(nameof(ChartTitle));
    }

    /// <summary>
    /// Derives Home's Quick Optimise words from the same picks and the same shared record
    /// the page uses, so the screens cannot say two different things.
    /// </summary>
    private void RefreshQuickStatus(SystemInfo s)
    {
        string idle = Loc.T("Picked for this PC. You see every change first, and Undo puts them all back.");
        // Until the record has loaded and the cards know which tweaks can be undone, the status
        // would be guessed. The tile shows the idle wording and the side rail entry stays visible.
        if (_quickRecord is not { IsLoaded: true } || !_cards.UndoKnown)
        {
            HasQuickStatus = false;
            ShowPageQuickOptimise = true;
            QuickOptimiseChecked = false;
            QuickOptimiseSubtitle = idle;
            return;
        }

        HashSet<TweakId> undoable = [.. _cards.Cards.Where(c => c.HasUndo).Select(c => c.Id)];
        QuickOptimisePlan plan = QuickOptimisePlanner.Plan(new QuickOptimiseInput(
            s, _engine.Tweaks, _cards.Plan, _quickRecord.Current?.Drives));
        QuickOptimiseStatus status = QuickOptimiseStatus.From(_quickRecord.Current, undoable, plan);

        // Now, in the local zone and culture, for the relative wording.
        DateTimeOffset now = Time.GetUtcNow();
        TimeZoneInfo zone = Time.LocalTimeZone;
        CultureInfo culture = CultureInfo.CurrentCulture;

        // Undo is offered only for tweaks that Quick Optimise recorded as applied and that still
        // have an undo, so a tweak reverted elsewhere is not offered again.
        _quickActive = [.. QuickOptimiseHistory.Ids(_quickRecord.Current?.Applied ?? []).Where(undoable.Contains)];

        HasQuickStatus = true;
        QuickTitle = QuickOptimiseStatusText.Title(status, now, zone, culture);
        QuickCount = QuickOptimiseStatusText.Count(status);
        QuickPill = QuickOptimiseStatusText.Pill(status);
        QuickLine = QuickOptimiseStatusText.Line(status, now, zone, culture);
        QuickIsAccent = status.HasNewPicks;
        // Only one of accent, warning or success is on: new picks win over partly active, and
        // partly active wins over fully optimised.
        QuickIsWarning = status.IsPartlyActive && !status.HasNewPicks;
        QuickIsSuccess = status.IsOptimised && !status.IsPartlyActive && !status.HasNewPicks;
        QuickIsNeutral = !status.IsOptimised;
        QuickIcon = QuickIsAccent ? "sparkles"
            : QuickIsWarning ? "circle-alert"
            : QuickIsSuccess ? "circle-check"
            : "rocket";
        QuickShowsOptimise = !status.IsOptimised;

        // "View" once everything is optimised and nothing new is picked.
        QuickShowsView = status.IsOptimised && !status.HasNewPicks;
        QuickShowsReview = status.HasNewPicks;
        // Undo is shown only when there is something to put back; this also switches the Undo
        // command on and off.
        QuickShowsUndo = status.IsOptimised && _quickActive.Count > 0;
        ShowPageQuickOptimise = status.IsOptimised;
        QuickOptimiseChecked = status.Active > 0;
        QuickOptimiseSubtitle = status.IsOptimised
            ? Loc.T($"{QuickTitle} · {QuickCount}. You see every change first, and Undo puts them all back.")
            : idle;
    }

    /// <summary>
    /// The applied Quick Optimise tweaks that can still be undone; what Undo puts back.
    /// </summary>
    private IReadOnlyList<TweakId> _quickActive = [];

    /// <summary>
    /// Puts back the tweaks the Quick Optimise snapshot says were applied, using the same
    /// engine path the page uses. Only reverses the changes the app recorded in its own
    /// snapshot.
    /// </summary>
    [RelayCommand(CanExecute = nameof(QuickShowsUndo))]
    private async Task UndoQuickOptimiseAsync()
    {
        // Copied first, because Refresh can replace _quickActive while the revert is awaited.
        List<TweakId> ids = [.. _quickActive];
        if (ids.Count == 0)
        {
            return;
        }

        string source = Loc.T("Quick Optimise");
        EngineRunResult? result = await _cards.RunPlanAsync(
            Loc.T("Undoing Quick Optimise's changes"), ct => _engine.PlanRevertAsync(
                RevertRequest.ForTweaks(ids, source), ct));

        // Cancelled before the plan was made: nothing went back, so the list stays.
        if (result is null)
        {
            return;
        }

        // Off the record only once the engine put it back - the Undone outcome, not the
        // request. A tweak that would not let go stays on it, so the list names what the
        // PC still has.
        HashSet<string> undone = result.Outcomes
            .Where(o => o.Kind == OutcomeKind.Reverted)
            .Select(o => o.Id)
            .ToHashSet(StringComparer.Ordinal);
        // Compared by the tweak id's Value with ordinal matching, because the outcomes carry plain
        // string ids.
        _quickRecord?.RecordUndo(ids.Where(id => undone.Contains(id.Value)));
    }

    /// <summary>
    /// Installed memory, with its speed when the firmware reported one.
    /// </summary>
    private static string Memory(MemoryInfo memory) => memory.SpeedMts is { } speed
        ? Loc.T($"{memory.TotalGb:0.#} GB · {speed} MT/s")
        : Loc.T($"{memory.TotalGb:0.#} GB");
}
