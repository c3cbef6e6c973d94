/*
 * Builds the "My games" page. When the page is shown, it finds priority games and active frame
 * caps on a background task with a read timeout. It then loads measurement runs, saved game
 * settings and Game Boost settings. Card turns each found game into a card of status lines,
 * matching that data to the game by executable file name, display name or id. IsLoading stops
 * loads from overlapping and is cleared in finally, even after a timeout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GarteVia.Core.Engine;
using GarteVia.Core.Games;
using GarteVia.Core.GameBoost;
using GarteVia.Core.Localization;
using GarteVia.Core.Measure;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Presentation.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

public sealed record GameHubCard(
    string Id,
    string Name,
    string Publisher,
    string? IconPath,
    IReadOnlyList<GameHubLine> Lines,
    bool HasGameSettings,
    bool HasLaunchOptions = false)
{
    /// <summary>
    /// With no settings tweak but with launch options, the same button is labelled for launch
    /// options instead.
    /// </summary>
    public string GameSettingsText => HasGameSettings
        ? Loc.T("Game Settings")
        : Loc.T("Launch options");
    public bool HasGameSettingsButton => HasGameSettings || HasLaunchOptions;
}

public sealed partial class MyGamesViewModel : PageViewModel
{
    private TweakEngine _engine;
    private ISystemSnapshot _system;
    private MeasureStore? _measurements;
    private SettingsStore? _settings;
    private GameBoostStore? _boost;
    private TimeProvider _time;

    public MyGamesViewModel(TweakEngine engine, ISystemSnapshot system, MeasureStore? measurements, SettingsStore? settings, GameBoostStore? boost, TimeProvider time)
    {
        _engine = engine;
        _system = system;
        _measurements = measurements;
        _settings = settings;
        _boost = boost;
        _time = time;
    }

    public override string Key => "my-games";
    public override string Title => Loc.T("My games");
    public override string Icon => "gamepad";
    public override string Subtitle => Loc.T("Your games in one place: how they run and what's set for each.");

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasGames))]
    private IReadOnlyList<GameHubCard> _games = System.Array.Empty<GameHubCard>();
    public bool HasGames => Games.Count > 0;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _status = string.Empty;

    public override async Task OnShownAsync()
    {
        // A repeat show while a load is running returns at once, so two loads never race to set
        // Games.
        if (IsLoading) return;
        IsLoading = true;
        try
        {
            // Machine and snapshot are read here, on the calling thread, and captured by the
            // background lambda.
            var machine = _engine.Machine;
            var now = _system.Current;
            (IReadOnlyList<PriorityGame> found, IReadOnlyList<ActiveCap> caps) =
                await Background.RunAsync("Finding your games",
                    () =>
                    {
                        IReadOnlyList<ActiveCap> c;
                        // A cap-reading failure of these three kinds yields an empty list, so
                        // games are still found. Other exceptions propagate.
                        try { c = ActiveCaps.Read(machine, now); }
                        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException) { c = Array.Empty<ActiveCap>(); }
                        return (PriorityGames.Find(machine), c);
                    },
                    Background.ReadTimeout);
            // Each store may be null, and then an empty default is used, so cards still build with
            // "Not measured yet" or "Not changed" lines.
            var runs = _measurements?.Load() ?? Array.Empty<MeasureRun>();
            var saved = _settings?.Load().GameSettingsSaved ?? new Dictionary<string, string>();
            var boostSettings = _boost?.LoadSettings();
            Games = [.. found.Select(g => Card(g, runs, saved, caps, boostSettings))];
            Status = Games.Count == 0
                ? Loc.T("No supported game was found on this PC. Fortnite, VALORANT, Counter-Strike 2, Apex Legends, Rainbow Six Siege, Rocket League and Minecraft are looked for.")
                : Loc.T(Games.Count, $"{Games.Count} game found on this PC.", $"{Games.Count} games found on this PC.");
        }
        catch (TimeoutException)
        {
            // Only a timeout is caught here, so Games keeps whatever it held before.
            Status = Background.TimeoutText(Loc.T("Finding your games"), Background.ReadTimeout);
        }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Only these three game ids have a settings tweak. Any other id gives null, so the card's
    /// HasGameSettings is false.
    /// </summary>
    private static TweakId? SettingsTweak(string id) => id switch
    {
        "fortnite" => GameTweaks.FortniteSettings.Id,
        "cs2" => GameFileTweaks.Cs2.Id,
        "r6siege" => GameFileTweaks.Siege.Id,
        _ => null,
    };

    private GameHubCard Card(PriorityGame game, IReadOnlyList<MeasureRun> runs, IReadOnlyDictionary<string, string> saved, IReadOnlyList<ActiveCap> caps, GameBoostSettings? boostSettings)
    {
        // OfType drops null file names. The set ignores case, so "Game.EXE" matches a run recorded
        // as "game.exe".
        var executables = game.Programs.Select(Path.GetFileName).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        var lines = new List<GameHubLine>();

        // Of all runs for this game's executables, the one latest in the loaded list's order is
        // shown.
        var last = runs.LastOrDefault(r => executables.Contains(r.Game));
        lines.Add(last is null
            ? new GameHubLine(Loc.T("FPS"), Loc.T("Not measured yet"))
            : new GameHubLine(Loc.T("FPS"), Loc.T($"{Fps(last.Stats.AverageFps)} average · 1% low {Fps(last.Stats.Low1Fps)} ({Day(last.When)})")));

        var settings = SettingsTweak(game.Id);
        // The saved-settings dictionary is keyed by the tweak id's Value.
        if (settings is { } tweak)
            lines.Add(new GameHubLine(Loc.T("Game Settings"), saved.ContainsKey(tweak.Value) ? Loc.T("Your settings are saved") : Loc.T("Not changed by Combo's Tweaks")));

        // The first capping entry in caps order wins when any of these holds: its location starts
        // with the game name, it is CS2 and the location starts with "CS2", or its note contains
        // an executable name.
        var cap = caps.FirstOrDefault(c => c.IsCapping
            && (c.Where.StartsWith(game.Name, StringComparison.OrdinalIgnoreCase)
                || (game.Id == "cs2" && c.Where.StartsWith("CS2", StringComparison.Ordinal))
                || (c.Note != null && executables.Any(f => c.Note.Contains(f, StringComparison.OrdinalIgnoreCase)))));
        lines.Add(new GameHubLine(Loc.T("Frame cap"), cap is null ? Loc.T("None found") : $"{cap.Value} · {cap.Where}"));

        // The Boost line appears only when auto-start is on and the auto game equals this game's
        // id.
        if (boostSettings is { AutoStart: true } && boostSettings.AutoGame == game.Id)
            lines.Add(new GameHubLine(Loc.T("Game Boost"), Loc.T("Starts when this game opens")));

        // Launch options are matched by display name, not id.
        var hasLaunchOptions = LaunchOptions.All.Any(l => l.Game == game.Name);
        if (hasLaunchOptions)
            lines.Add(new GameHubLine(Loc.T("Launch options"), Loc.T("See which help, and which are myths")));

        return new GameHubCard(game.Id, game.Name, game.Publisher, game.Icon?.Value, lines, settings is not null, hasLaunchOptions);
    }

    /// <summary>
    /// Rounds before formatting, so 143.6 shows as "144".
    /// </summary>
    private static string Fps(double fps) => Math.Round(fps).ToString("0", CultureInfo.CurrentCulture);
    /// <summary>
    /// Converts to the provider's local time zone, then formats with the localized day-month
    /// pattern.
    /// </summary>
    private string Day(DateTimeOffset when) => TimeZoneInfo.ConvertTime(when, _time.LocalTimeZone)
        .ToString(Loc.T("d MMM"), Loc.DateCulture);

    [RelayCommand]
    private void Open(string? target)
    {
        // A null or empty target does nothing.
        if (!string.IsNullOrEmpty(target))
            RequestNavigate(target);
    }
}
