using GarteVia.Core.Abstractions;
using GarteVia.Core.Engine;
using GarteVia.Core.Games;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Presentation.Cards;
using GarteVia.Presentation.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>The game list behind the Potato graphics page card.</summary>
public sealed partial class PotatoGamesViewModel : ObservableObject, ILoadsWhenShown
{
    private static readonly TweakId Id = GpuTweaks.GamePotatoGraphics.Id;

    private readonly TweakCardStore _cards;
    private readonly TweakEngine _engine;
    private readonly IFilePicker? _picker;

    /// <summary>Games added by hand on this run.</summary>
    private readonly List<LibraryGame> _added = [];

    public PotatoGamesViewModel(TweakCardStore cards, TweakEngine engine, IFilePicker? picker = null)
    {
        _cards = cards;
        _engine = engine;
        _picker = picker;
        Looks = new[]
        {
            new PotatoLook("potato", Loc.T("Potato")),
            new PotatoLook("medium", Loc.T("Medium")),
            new PotatoLook("mild", Loc.T("Mild")),
            new PotatoLook("clay", Loc.T("Clay")),
        };
        Rows = [];
        SearchText = "";
        Status = "";
    }


    public string HowItWorks => Loc.T(
        "Turns on the same potato graphics as Fortnite in the games you pick: each game gets the settings in its own NVIDIA profile, and switching it off puts them back exactly.");

    /// <summary>What to expect, next to the control itself.</summary>
    public string Details => Loc.T(
        "It's a DirectX setting: games that run on Vulkan or OpenGL don't change, and some DirectX games ignore it too. Restart a game to see whether it changes.");

    public string FortniteNote => Loc.T(
        "Fortnite isn't listed here: use Fortnite potato graphics above. It changes OG Fortnite from launchers such as Retrac too.");

    public IReadOnlyList<PotatoLook> Looks { get; }

    /// <summary>The look chosen for the games below.</summary>
    [ObservableProperty]
    public partial PotatoLook? SelectedLook { get; set; }

    /// <summary>
    /// Before a look is chosen, or after it is cleared, new games get the potato look.
    /// </summary>
    private string Look => SelectedLook?.Value ?? "potato";

    public bool CanAddGames => _picker != null;

    /// <summary>The games found, before the search; changing it updates what is visible.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VisibleRows), nameof(ShowEmpty), nameof(EmptyText))]
    public partial IReadOnlyList<PotatoGameRow> Rows { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VisibleRows), nameof(ShowEmpty), nameof(EmptyText))]
    public partial string SearchText { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmpty))]
    public partial bool IsLoading { get; private set; }

    [ObservableProperty]
    public partial string Status { get; private set; }

    /// <summary><see cref="Rows"/>, narrowed by the search.</summary>
    public IReadOnlyList<PotatoGameRow> VisibleRows
    {
        get
        {
            var query = SearchText.Trim();
            // An all-blank search shows every row; otherwise name, source, programs and detail are
            // each matched case-insensitively.
            return query.Length == 0
                ? Rows
                : Rows.Where(r => r.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || r.Source.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || r.ProgramsText.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || r.DetailText.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }

    /// <summary>
    /// While loading, the empty message stays hidden even though the list may be empty.
    /// </summary>
    public bool ShowEmpty => !IsLoading && VisibleRows.Count == 0;

    public string EmptyText => Rows.Count == 0
        ? Loc.T("No other games were found on this PC. Use Add a game to pick a game's program.")
        : Loc.T("No game matches the search.");

    public async Task LoadAsync()
    {
        // The selection lives on the ViewModel, so a reload keeps the look the user picked.
        SelectedLook ??= Looks.Single(l => l.Value == "potato");
        IsLoading = true;
        try
        {
            // Every disk and driver read runs in one background call with the read timeout, so the
            // page never waits on them on the UI thread.
            var (library, builds, looks, fortnite) = await Background.RunAsync("Finding your games", () => (
                GameLibrary.Find(_engine.Machine), OgFortnite.Find(_engine.Machine.GameFiles),
                LooksOnRecord(_engine), FortniteLook(_engine)), Background.ReadTimeout);
            // Each OG build becomes a one-program game so it can be matched against the record and
            // searched like the rest.
            var og = builds.Select(b => (Build: b, Row: new LibraryGame(b.Launcher, SourceOf(b),
                new[] { b.Program.Value }, b.Logo))).ToList();
            var games = library.Select(Usable).OfType<LibraryGame>().ToList();
            // Hand-added games survive a reload only if the scan did not find the same programs; a
            // scanned match replaces them so no game gets two rows.
            games.AddRange(_added.Where(a => games.All(g => !SamePrograms(g, a))));
            // A game whose program left the disk, or OG Fortnite that was removed, keeps its
            // own control rather than going silently. Rolling it back removes it here too.
            foreach (var program in looks.Keys.Where(p =>
                games.Concat(og.Select(o => o.Row)).All(g => !g.Programs.Contains(p, StringComparer.OrdinalIgnoreCase))))
            {
                games.Add(new LibraryGame(KnownGames.NameFor(program), Loc.T("Added by you"),
                    new[] { program }, null));
            }

            var rows = new List<PotatoGameRow>();
            rows.AddRange(og.Select(o => new PotatoGameRow(o.Row, ToggleAsync)
            {
                Folder = o.Build.Folder,
                IsOgFortnite = true,
                Look = fortnite,
            }));
            rows.AddRange(games.Select(g => new PotatoGameRow(g, ToggleAsync)
            {
                Look = g.Programs.All(looks.ContainsKey) ? looks[g.Programs[0]] : null,
            }));
            Rows = rows;
        }
        catch (TimeoutException)
        {
            // On a timeout the rows from the last load stay in place and only the status explains
            // the wait.
            Status = Background.TimeoutText(Loc.T("Finding your games"), Background.ReadTimeout);
        }
        finally
        {
            // Loading ends on every path, so the empty message and the list are never stuck behind
            // the busy state.
            IsLoading = false;
        }
    }

    /// <summary>The game with only the programs the tweak can use, or null when none is left.</summary>
    private static LibraryGame? Usable(LibraryGame game)
    {
        // File names are deduplicated case-insensitively, so a game listing the same program under
        // two paths keeps one entry.
        var found = game.Programs
            .Select(DrsTarget.FileNameOf)
            .Where(GamePotatoGraphicsTweak.CanUse)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A game with no usable program is dropped rather than shown with an empty list.
        return found.Count == 0 ? null : game with { Programs = found };
    }

    /// <summary>Each tweaked program's look in its profile, keyed by the program's file name.</summary>
    private static Dictionary<string, string> LooksOnRecord(TweakEngine engine)
    {
        var looks = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var program in GamePotatoGraphicsTweak.Programs(engine.OutstandingTargets(Id)))
        {
            string? look = null;
            try
            {
                // When the NVIDIA driver reports itself unavailable the profile is not read at all
                // and the program falls back to the default look.
                look = engine.Machine.Nvidia.Unavailable == null
                    ? FortnitePotatoGraphicsTweak.LookOf(
                        engine.Machine.Nvidia, GamePotatoGraphicsTweak.TargetFor(program))
                    : null;
            }
            catch (InvalidOperationException)
            {
                // A profile that cannot be read falls back to the default look.
            }

            // A program stays on record even if its look could not be read, so its row still shows
            // as on.
            looks[program] = look ?? "potato";
        }

        return looks;
    }

    /// <summary>The look Fortnite's own record names, so its list row shows it too.</summary>
    private static string? FortniteLook(TweakEngine engine)
    {
        try
        {
            return engine.Machine.Nvidia.Unavailable == null
                ? FortnitePotatoGraphicsTweak.LookOf(engine.Machine.Nvidia, FortnitePotatoGraphicsTweak.Target)
                : null;
        }
        catch (InvalidOperationException)
        {
            // Fortnite's own controls show the same problem.
            return null;
        }
    }

    /// <summary>Names an OG Fortnite build's version and season.</summary>
    private static string SourceOf(OgFortniteBuild build)
        => build.Version is { } version
            ? Loc.T($"OG Fortnite {version}") + (build.Season is { } season
                ? "  ·  " + Loc.T($"Chapter {season.Chapter} Season {season.Season}")
                : "")
            : Loc.T("OG Fortnite");

    /// <summary>Whether two games answer to the same program list.</summary>
    private static bool SamePrograms(LibraryGame a, LibraryGame b)
        => a.Programs.OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .SequenceEqual(b.Programs.OrderBy(p => p, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);

    /// <summary>Turns a game's potato graphics on or off through its own card.</summary>
    private async Task ToggleAsync(PotatoGameRow row)
    {
        // The row is busy for the whole run, and is freed even if the run throws.
        row.IsBusy = true;
        try
        {
            if (row.IsOn)
            {
                // When another row is on, only this game's target prefixes are reverted, one plan
                // per program; reverting the whole tweak here would switch every other game off
                // too. When this is the last one on, the whole record is reverted at once.
                var result = Rows.Any(r => r != row && r.IsOn)
                    // Other games still change, so only this game's programs are reverted.
                    ? await _cards.RunPlansAsync(Loc.T($"Potato graphics off for {row.Name}"),
                        row.Game.Programs.Select(p =>
                            new Func<CancellationToken, Task<ChangePlan>>(ct => _engine.PlanRevertAsync(
                                RevertRequest.ForTargetPrefix(Id, GamePotatoGraphicsTweak.TargetPrefix(p)), ct)))
                        .ToList())
                    : await _cards.RunPlanAsync(Loc.T($"Potato graphics off for {row.Name}"),
                        ct => _engine.PlanRevertAsync(RevertRequest.For(Id), ct));
                // A failed or cancelled revert keeps the current status text, so the message the
                // card run showed stays in view.
                Status = result?.Status switch
                {
                    EngineRunStatus.Completed =>
                        Loc.T($"{row.Name} looks normal again. Restart it to see the change."),
                    _ => Status,
                };
            }
            else
            {
                // Another game can already be tweaked; putting this one's programs onto the
                // recorded look is enough, so it does not nudge the whole list.
                var option = GamePotatoGraphicsTweak.OptionFor(Look, row.Game.Programs);
                var result = await _cards.RunPlanAsync(Loc.T($"Potato graphics for {row.Name}"),
                    ct => _engine.PlanApplyAsync(new ApplyRequest(new[] { Id },
                        Options: new Dictionary<TweakId, string> { [Id] = option }), ct));
                Status = result?.Status switch
                {
                    EngineRunStatus.NothingToDo => Loc.T($"{row.Name} already has potato graphics."),
                    EngineRunStatus.Completed =>
                        Loc.T($"Potato graphics is on for {row.Name}. Restart it to see the change."),
                    EngineRunStatus.Cancelled or null => Loc.T("Cancelled. Nothing was changed."),
                    _ => Loc.T("Not changed. See the message."),
                };
            }
        }
        finally
        {
            row.IsBusy = false;
        }

        // Reloading after every toggle, even a failed one, makes each row show what the record now
        // holds instead of what was asked.
        await LoadAsync();
    }

    [RelayCommand]
    private async Task AddGameAsync()
    {
        var picked = _picker == null ? null : await _picker.PickProgramAsync();
        if (picked == null)
        {
            return;
        }

        var program = DrsTarget.FileNameOf(picked);
        // Fortnite has its own control on the page, so picking its client explains that instead of
        // adding it.
        if (program.Equals("FortniteClient-Win64-Shipping.exe", StringComparison.OrdinalIgnoreCase))
        {
            Status = FortniteNote;
            return;
        }

        // The file name must pass the tweak's check and the full path must parse; either failing
        // adds nothing.
        if (!GamePotatoGraphicsTweak.CanUse(program) || !WinPath.TryParse(picked, out var path))
        {
            Status = Loc.T("That program can't be used: pick a game's .exe file on this PC.");
            return;
        }

        var game = new LibraryGame(KnownGames.NameFor(program), Loc.T("Added by you"), [program], path);

        // A game already there keeps its state: adding it twice must not switch its graphics off.
        var existing = Rows.FirstOrDefault(r => SamePrograms(r.Game, game));
        if (existing != null)
        {
            if (existing.IsOn)
            {
                Status = Loc.T($"{existing.Name} already has potato graphics.");
                return;
            }

            // An existing row that is off is switched on as if the user toggled it, so the add
            // still does what was asked.
            await ToggleAsync(existing);
            return;
        }

        // The game is kept in the run's list first, so the reload that follows the toggle still
        // shows it.
        _added.Add(game);
        var row = new PotatoGameRow(game, ToggleAsync);
        // A new array replaces the list, which raises the change and refreshes the visible rows,
        // the empty flag and the empty text.
        Rows = Rows.Append(row).ToArray();
        await ToggleAsync(row);
    }
}
