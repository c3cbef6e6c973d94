using GarteVia.Core.Detection;
using GarteVia.Core.Engine;
using GarteVia.Core.Hardware;
using GarteVia.Core.Localization;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Cards;
using GarteVia.Presentation.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// "Smart System Detection": looks at Windows, hardware and a few settings, and lists what's fine,
/// what could be better and what to look at (<see cref="SmartDetection"/>). A row that names a
/// tweak or page has an "Open" button that opens it. It only reads — it never changes a
/// setting.
/// </summary>
public sealed partial class SmartDetectionViewModel : PageViewModel
{
    private static readonly TweakId GameModeId = TweakId.Parse("fps.game-mode-on");

    private readonly ISystemSnapshot _system;
    private readonly TweakCardStore _cards;
    private readonly TweakEngine _engine;
    private readonly HardwareDetailsCache _hardware;
    private readonly SettingsStore? _settings;
    private readonly TimeProvider _time;
    private bool _scannedThisSession;

    public SmartDetectionViewModel(ISystemSnapshot system, TweakCardStore cards, TweakEngine engine,
        HardwareDetailsCache hardware, SettingsStore? settings, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(engine);
        _system = system;
        _cards = cards;
        _engine = engine;
        _hardware = hardware;
        _settings = settings;
        _time = time;
        LastScanText = settings?.Load().SmartScanUtc is { } at ? Loc.T($"Last scan: {Format(at)}") : Loc.T("Not scanned yet.");
    }

    public override string Key => "detect";
    public override string Title => Loc.T("Smart System Detection");
    public override string Icon => "scan-search";
    public override string Subtitle => Loc.T("What's in your PC, and what we recommend for it.");
    public override bool IsFooter => true;
    public string Intro => Loc.T("Checks your Windows, hardware and settings and tells you what's fine "
        + "and what could be better. It only reads; nothing changes until you turn a tweak on.");

    [ObservableProperty] private IReadOnlyList<DetectionRow> _rows = [];
    [ObservableProperty] private string _lastScanText;
    [ObservableProperty] private string _summary = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RescanCommand))] private bool _isScanning;

    // Scans once per session, when the tab is first opened (it reads the registry, so it's not
    // something to redo on every visit). The Rescan button re-runs it on demand.
    public override async Task OnShownAsync()
    {
        if (!_scannedThisSession)
        {
            await RescanAsync();
        }
    }

    private bool CanRescan() => !IsScanning;

    [RelayCommand(CanExecute = nameof(CanRescan))]
    public async Task RescanAsync()
    {
        IsScanning = true;
        Summary = Loc.T("Scanning…");
        try
        {
            var hardware = await _hardware.GetAsync();
            // Game Mode's card is checked first, even while a game runs, so its status is known before the background scan.
            await _cards.EnsureCheckedAsync([GameModeId], evenWhileGaming: true);
            var system = _system.Current;

            // A card whose status is Unknown or ReadFailed gives null rather than false, so the
            // detection can tell "couldn't read" apart from "off".
            var gameMode = _cards.Cards.FirstOrDefault(c => c.Id == GameModeId) is { StatusKind: not TweakStatusKind.Unknown } card
                ? card.IsOn : (bool?)null;

            // Live reads (registry and the display APIs) go to the background so the UI thread
            // isn't blocked.
            var engine = _engine;
            // Taken once on the UI side so every check in this scan sees the same local date.
            var today = DateOnly.FromDateTime(_time.GetLocalNow().DateTime);
            var checks = await Background.RunAsync("Checking your PC", () =>
            {
                // Each live read falls back to an empty list when it fails with one of the errors
                // Safe catches, so one unreadable source doesn't stop the other checks.
                var monitors = Safe(() => engine.Machine.Displays.Monitors(), []);
                var driverKeys = Safe<IReadOnlyList<GpuDriverKey>>(() =>
                    [.. system.Gpus.Select(g => GpuDriverKeys.Find(engine.Machine.Registry, g)).OfType<GpuDriverKey>()], []);
                var msi = Safe(() => MsiDevices.List(engine.Machine.Registry), []);
                return SmartDetection.Run(new DetectionFacts(system, hardware, monitors, driverKeys, gameMode, msi, today));
            }, timeout: Background.ReadTimeout);

            Rows = [.. checks.Select(Row)];
            var tips = checks.Count(c => c.Status == CheckStatus.Tip);
            var warnings = checks.Count(c => c.Status == CheckStatus.Warning);
            // Both counts are shown whenever either is non-zero, e.g. 2 tips and 0 warnings reads
            // "2 tips, 0 warnings."
            Summary = tips == 0 && warnings == 0 ? Loc.T("Everything we check looks good.")
                : Loc.T($"{Loc.T(tips, $"{tips} tip", $"{tips} tips")}, {Loc.T(warnings, $"{warnings} warning", $"{warnings} warnings")}.")
                    + " " + Loc.T("Open a recommended tweak to read it first; nothing is turned on for you.");

            var utc = _time.GetUtcNow();
            LastScanText = Loc.T($"Last scan: {Format(utc)}");
            // The time is saved only after a scan completes, so a timeout leaves the previous
            // "Last scan" text and stored time in place.
            _settings?.Save(_settings.Load() with { SmartScanUtc = utc });
            // Set only on success: a timed-out or failed scan runs again the next time the tab is
            // shown.
            _scannedThisSession = true;
        }
        catch (TimeoutException)
        {
            Summary = Background.TimeoutText(Loc.T("Checking your PC"), Background.ReadTimeout);
        }
        finally
        {
            IsScanning = false;
        }
    }

    [RelayCommand]
    private void Open(DetectionRow? row)
    {
        if (row?.Target is { } target)
        {
            RequestNavigate(target);
        }
    }

    // A check refers to a specific tweak (by id) and may point at a page or the tool (by key).
    // "Open" prefers the specific tweak's own page — the same one reached by searching for it by
    // name — and falls back to the named page when there's no match. A check that refers to
    // nothing gets no button.
    private DetectionRow Row(DetectionCheck check)
    {
        if (check.TweakId is { } id &&
            _cards.Cards.FirstOrDefault(c => c.Id.Value == id) is { } card)
        {
            // The target is a search on the card's name, which opens the same page a search by
            // name would.
            return new DetectionRow(check, Loc.T($"Open \"{Loc.T(card.Tweak.Name)}\""), "search:" + card.Name);
        }

        return check.PageKey switch
        {
            "bios" => new DetectionRow(check, Loc.T("Open the BIOS guide"), "bios"),
            "resources" => new DetectionRow(check, Loc.T("Open Resources (official drivers)"), "resources"),
            "hardware" => new DetectionRow(check, Loc.T("Open Hardware"), "hardware"),
            _ => new DetectionRow(check, string.Empty, null),
        };
    }

    private string Format(DateTimeOffset utc) =>
        TimeZoneInfo.ConvertTime(utc, _time.LocalTimeZone).ToString(Loc.T("d MMM yyyy, HH:mm"), Loc.DateCulture);

    /// <summary>
    /// Only the listed read errors are swallowed; any other exception escapes and ends the whole
    /// scan.
    /// </summary>
    private static T Safe<T>(Func<T> read, T fallback)
    {
        try { return read(); }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return fallback;
        }
    }
}
