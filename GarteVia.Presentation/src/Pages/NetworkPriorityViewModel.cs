using GarteVia.Core.Games;
using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Engine;
using GarteVia.Core.Licensing;
using GarteVia.Presentation.Cards;
using GarteVia.Presentation.Services;
using GarteVia.Presentation.Upgrade;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// Marks the supported games' programs as high priority for network traffic, so a router with QoS
/// or SQM sends that game's packets first when the connection is busy. It takes effect after a restart.
/// </summary>
public sealed partial class NetworkPriorityViewModel : ObservableObject, ILoadsWhenShown
{
    private static readonly TweakId Id = NetworkToolTweaks.GameQos.Id;

    // Shared loader hosts, kept by full path: marking one by name would raise priority for every
    // program that uses it.
    private static readonly HashSet<string> SharedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "javaw.exe", "java.exe",
    };

    private TweakCardStore cards;
    private TweakEngine engine;
    private IFilePicker? picker;
    private PlanLock? _lock;
    private readonly List<PriorityGame> _added = [];

    public NetworkPriorityViewModel(TweakCardStore cards, TweakEngine engine, IFilePicker? picker = null)
    {
        this.cards = cards;
        this.engine = engine;
        this.picker = picker;
        Rows = [];
        SearchText = string.Empty;
        Status = string.Empty;
    }

    /// <summary>Padlock for a user whose plan doesn't include Network Priority.</summary>
    public PlanLock Lock => _lock ??= new PlanLock(cards, PlanFeature.NetworkPriority,
        Loc.T("Switching a game off always works."));

    /// <summary>One sentence naming the lever.</summary>
    public string HowItWorks => Loc.T(
        "Marks your game's traffic as high priority, so a router with QoS or SQM sends it first when the connection is busy. The route to the server doesn't change.");

    /// <summary>How it works: the mechanism, the restart, and the fact that a game can be switched
    /// off on its own.</summary>
    public string Details => Loc.T(
        "Windows tags the game's packets (DSCP 46) through a QoS policy. It takes effect after a restart, and each game can be switched off on its own.");

    /// <summary>What to expect, from the tweak's declaration.</summary>
    public IReadOnlyList<string> WhatCanHappen => [.. NetworkToolTweaks.GameQos.WhatCanHappen.Select(w => Loc.T(w))];

    /// <summary>Adding a game needs a file chooser; without one the add card is withheld.</summary>
    public bool CanAddGames => picker is not null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VisibleRows))]
    [NotifyPropertyChangedFor(nameof(ShowEmpty))]
    [NotifyPropertyChangedFor(nameof(EmptyText))]
    public partial IReadOnlyList<PriorityGameRow> Rows { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VisibleRows))]
    [NotifyPropertyChangedFor(nameof(ShowEmpty))]
    [NotifyPropertyChangedFor(nameof(EmptyText))]
    public partial string SearchText { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmpty))]
    public partial bool IsLoading { get; private set; }

    [ObservableProperty]
    public partial string Status { get; private set; }

    /// <summary>The games matching the search box, over the loaded rows.</summary>
    public IReadOnlyList<PriorityGameRow> VisibleRows
    {
        get
        {
            // Leading and trailing spaces are ignored, and a blank box shows every row.
            var q = SearchText.Trim();
            if (string.IsNullOrEmpty(q)) return Rows;
            return [.. Rows.Where(r =>
                r.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || r.Publisher.Contains(q, StringComparison.OrdinalIgnoreCase)
                || r.ProgramsText.Contains(q, StringComparison.OrdinalIgnoreCase))];
        }
    }

    /// <summary>True once the scan has finished and the filter leaves no game to show.</summary>
    public bool ShowEmpty => !IsLoading && VisibleRows.Count == 0;

    /// <summary>The empty state's one-liner.</summary>
    public string EmptyText => Rows.Count == 0
        ? Loc.T("None of the supported games (Fortnite, VALORANT, Counter-Strike 2, Apex Legends, Rainbow Six Siege, Rocket League, Minecraft) was found on this PC. Use + Add games to pick a game's program.")
        : Loc.T("No game matches the search.");

    /// <summary>The program names marked in the given targets, de-duplicated and kept in their
    /// order.</summary>
    public static IReadOnlyList<string> Games(IReadOnlyList<string> targets)
    {
        // Targets are backslash paths whose second-to-last part is the marker key; for
        // "x\<MarkerPrefix>Game.exe\y" this yields "game.exe". Paths with fewer than two parts are
        // skipped.
        return targets
            .Select(t => t.Split('\\'))
            .Where(parts => parts.Length >= 2)
            .Select(parts => parts[^2])
            .Where(k => k.StartsWith(GameQosTweak.KeyPrefix, StringComparison.OrdinalIgnoreCase))
            .Select(k => k[GameQosTweak.KeyPrefix.Length..].ToLowerInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Finds the supported games on this PC and reads which declarations are already in
    /// force. A scan that runs past the read timeout leaves a status line instead.</summary>
    public async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            // The scan and the read of outstanding targets both run off the UI thread under one
            // read timeout; a timeout leaves Rows as they were.
            var state = await Background.RunAsync("Finding your games", () => (
                Found: PriorityGames.Find(engine.Machine),
                Marked: Games(engine.OutstandingTargets(Id))), Background.ReadTimeout);
            var markedSet = state.Marked.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var games = state.Found.Concat(
                _added.Where(a => state.Found.All(f => !SamePrograms(f, a)))).ToList();
            // Programs marked in force but belonging to no found or added game, for example one
            // added before the page was reopened, still get a row so they can be switched off.
            foreach (var program in state.Marked.Where(p => games.All(g => g.Programs.All(
                         x => !string.Equals(GameQosTweak.FileName(x), p, StringComparison.OrdinalIgnoreCase)))))
            {
                // The id is built the same way as in AddGameAsync, from "added:" and the lowercase
                // file name.
                games.Add(new PriorityGame("added:" + program, KnownGames.NameFor(program), Loc.T("Added by you"),
                    [program], null));
            }

            // A row is on only when every one of its programs is marked; a game with one of two
            // programs marked shows as off.
            Rows = [.. games.Select(g => new PriorityGameRow(g, ToggleAsync)
            {
                IsOn = g.Programs.All(p => markedSet.Contains(GameQosTweak.FileName(p))),
            })];
        }
        catch (TimeoutException)
        {
            Status = Background.TimeoutText(Loc.T("Finding your games"), Background.ReadTimeout);
        }
        finally
        {
            // Reset in finally so ShowEmpty can become true again even after a timeout.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Compares program file names as sorted, case-insensitive sets, so order and letter case don't
    /// matter.
    /// </summary>
    private static bool SamePrograms(PriorityGame a, PriorityGame b) =>
        a.Programs.Select(GameQosTweak.FileName).Order(StringComparer.OrdinalIgnoreCase)
            .SequenceEqual(b.Programs.Select(GameQosTweak.FileName).Order(StringComparer.OrdinalIgnoreCase),
                StringComparer.OrdinalIgnoreCase);

    private async Task ToggleAsync(PriorityGameRow row)
    {
        // Only switching on is blocked by the plan lock; a row that is already on can always be
        // switched off, matching the lock's note.
        if (!row.IsOn && Lock.IsLocked) { cards.RequestUpgrade(Lock.Tier); return; }
        row.IsBusy = true;
        try
        {
            EngineRunResult? result;
            if (row.IsOn)
            {
                // While other games stay on, revert only this game's programs; otherwise revert the
                // whole tweak.
                var offs = Rows.Where(r => r != row && r.IsOn)
                    .SelectMany(r => r.Game.Programs).Select(GameQosTweak.FileName)
                    .Except(row.Game.Programs.Select(GameQosTweak.FileName), StringComparer.OrdinalIgnoreCase);
                if (offs.Any())
                {
                    // One revert plan per program, each scoped to that program's target prefix, so
                    // the other games' declarations stay in force.
                    result = await cards.RunPlansAsync(Loc.T($"Network Priority off for {row.Name}"),
                        [.. row.Game.Programs.Select<string, Func<CancellationToken, Task<ChangePlan>>>(p =>
                            ct => engine.PlanRevertAsync(
                                RevertRequest.ForTargetPrefix(Id, GameQosTweak.TargetPrefix(p)), ct))]);
                }
                else
                {
                    result = await cards.RunPlanAsync(Loc.T($"Network Priority off for {row.Name}"),
                        ct => engine.PlanRevertAsync(RevertRequest.For(Id), ct));
                }

                // On a failed or cancelled revert, the previous status line is left as it is.
                Status = result?.Status is EngineRunStatus.Completed or EngineRunStatus.CompletedWithIssues
                    ? Loc.T($"{row.Name} is back to normal priority. Restart Windows to finish.")
                    : Status;
            }
            else
            {
                result = await cards.RunPlanAsync(Loc.T($"Network Priority for {row.Name}"),
                    ct => engine.PlanApplyAsync(new ApplyRequest([Id],
                        Options: new Dictionary<TweakId, string> { [Id] = row.Game.Option }), ct));

                Status = result?.Status is EngineRunStatus.Completed or EngineRunStatus.CompletedWithIssues
                    ? Loc.T($"{row.Name} is now marked as high priority. Restart Windows for it to take effect.")
                    : result?.Status == EngineRunStatus.NothingToDo
                        ? Loc.T($"{row.Name} already has Network Priority.")
                        : result?.Status is null or EngineRunStatus.Cancelled
                            ? Loc.T("Cancelled. Nothing was changed.")
                            : Loc.T("Not changed. See the message.");
            }
        }
        finally
        {
            row.IsBusy = false;
        }

        // Reload after every toggle so IsOn reflects what the engine now reports as outstanding
        // rather than what was attempted.
        await LoadAsync();
    }

    /// <summary>Adds a game by its .exe, for one the scan doesn't know.</summary>
    [RelayCommand]
    private async Task AddGameAsync()
    {
        if (Lock.IsLocked) { cards.RequestUpgrade(Lock.Tier); return; }
        if (picker is null) return;
        var chosen = await picker.PickProgramAsync();
        if (chosen is null) return;
        var name = GameQosTweak.FileName(chosen);
        // Shared loader hosts keep the full chosen path; every other program is kept by file name
        // alone.
        var program = SharedNames.Contains(name) ? chosen : name;
        // Both checks must pass: the kept form has to be a valid program, and the chosen path has
        // to parse.
        if (!GameQosTweak.IsProgram(program) || !WinPath.TryParse(chosen, out var chosenPath))
        {
            Status = Loc.T("That program can't be used: pick a game's .exe file on this PC.");
            return;
        }

        var game = new PriorityGame("added:" + name.ToLowerInvariant(), KnownGames.NameFor(name), Loc.T("Added by you"),
            [program], chosenPath);
        // Picking a program that already has a row reuses that row instead of adding a duplicate.
        var existing = Rows.FirstOrDefault(r => SamePrograms(r.Game, game));
        if (existing is not null)
        {
            Status = existing.IsOn ? Loc.T($"{existing.Name} already has Network Priority.") : Status;
            // An existing row that is off is switched on, the same as adding a new one.
            if (!existing.IsOn) await ToggleAsync(existing);
            return;
        }

        // Kept in _added so LoadAsync's rescan still shows the game even before it is marked.
        _added.Add(game);
        var row = new PriorityGameRow(game, ToggleAsync);
        Rows = [.. Rows, row];
        await ToggleAsync(row);
    }
}
