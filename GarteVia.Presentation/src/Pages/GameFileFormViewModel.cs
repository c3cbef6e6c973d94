/*
 * Backs a form that edits one game's settings file. The constructor builds one row per game
 * setting, and each row calls back into Changed so that Diff, HasDiff and the save command refresh
 * when a selection changes. LoadAsync reads the file on a background task, shows the current
 * values in the rows, and decides through Set whether saving is allowed. SaveAsync and
 * RestoreAsync run an apply or revert plan through the card store, record or drop the choice in
 * GameSettingsMemory, and then reload the file. Recommended only fills rows from the current
 * system info; nothing is written until Save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Engine;
using GarteVia.Core.Games;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Cards;
using GarteVia.Presentation.Services;
using GarteVia.Presentation.Upgrade;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

public sealed partial class GameFileFormViewModel : ObservableObject
{
    private readonly TweakEngine _engine;
    private readonly TweakCardStore _cards;
    private readonly ISystemSnapshot _system;
    private readonly PlanLock _lock;
    /// <summary>
    /// Holds the most recent read, so overlapping LoadAsync calls share it instead of starting a
    /// second read.
    /// </summary>
    private Task? _loading;

    public GameFileFormViewModel(
        GameFileGame game,
        TweakEngine engine,
        TweakCardStore cards,
        ISystemSnapshot system,
        PlanLock planLock)
    {
        Game = game;
        _engine = engine;
        _cards = cards;
        _system = system;
        _lock = planLock;

        Rows = [.. game.Settings.Select(s => new GameSettingRow(s, Changed))];
        FileStatus = Loc.T($"Pick {game.Name} to read its settings.");

        // CanRestore depends on the card store's undo state, so each refresh of the cards
        // re-raises it; the plan lock likewise gates the save command.
        cards.Refreshed += (_, _) => OnPropertyChanged(nameof(CanRestore));
        planLock.Changed += (_, _) => SaveCommand.NotifyCanExecuteChanged();
    }

    public GameFileGame Game { get; }
    public Func<SettingsStore?>? Settings { get; init; }
    public string Name => Game.Name;
    public string? Caution => Game.Caution is null ? null : Loc.T(Game.Caution);
    public IReadOnlyList<GameSettingRow> Rows { get; }
    /// <summary>
    /// False when no card matches the game's id.
    /// </summary>
    public bool CanRestore => _cards.Cards.FirstOrDefault(c => c.Id == Game.Id)?.HasUndo ?? false;

    [ObservableProperty] public partial string? FileStatus { get; private set; }
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand)), NotifyCanExecuteChangedFor(nameof(RecommendedCommand))]
    public partial bool IsReady { get; private set; }

    [ObservableProperty] public partial bool IsLoading { get; private set; }
    [ObservableProperty] public partial string? RecommendedNote { get; private set; }

    /// <summary>The games file's options in the engine's format. Empty: nothing to save.</summary>
    public IReadOnlyDictionary<string, string> Choices =>
        Rows.Where(r => r.IsAvailable && r.Selected.Value is not null)
            .ToDictionary(r => r.Setting.Id, r => r.Selected.Value!);

    /// <summary>
    /// Uses the same filter as Choices, pairing each affected row's current value with its selected
    /// label.
    /// </summary>
    public IReadOnlyList<GameDiffRow> Diff => [..
        Rows.Where(r => r.IsAvailable && r.Selected.Value is not null)
            .Select(r => new GameDiffRow(r.Label, r.Current, r.Selected.Label))];

    public bool HasDiff => Diff.Count > 0;
    public string SaveText => Loc.T($"Save to {Game.Name}");

    private void Changed()
    {
        OnPropertyChanged(nameof(Diff));
        OnPropertyChanged(nameof(HasDiff));
        SaveCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Save needs a successful read, at least one chosen value and an unlocked plan; with every
    /// row's selected value null, Choices.Count is 0 and the command stays disabled.
    /// </summary>
    private bool CanSave() => IsReady && Choices.Count > 0 && !_lock.IsLocked;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // All chosen values go to the engine as one option string keyed by the game's id.
        string option = GameFileChoices.ToOption(Choices);
        EngineRunResult result = await _cards.RunPlanAsync(Loc.T($"Saving {Game.Name} settings"), ct =>
            _engine.PlanApplyAsync(new ApplyRequest(new[] { Game.Id }, null,
                new Dictionary<TweakId, string> { [Game.Id] = option }), ct));
        GameSettingsMemory.Remember(Settings?.Invoke(), Game.Id, option, result);
        // Each row goes back to its first choice, and the reload that follows shows the saved
        // values as current.
        foreach (GameSettingRow row in Rows) row.Selected = row.Choices[0];
        await LoadAsync();
        OnPropertyChanged(nameof(CanRestore));
    }

    [RelayCommand]
    private async Task RestoreAsync()
    {
        // The settings store and the id are captured before the awaited revert and used afterwards
        // by Forget.
        SettingsStore? settings = Settings?.Invoke();
        TweakId game = Game.Id;
        EngineRunResult result = await _cards.RunPlanAsync(Loc.T($"Restoring {Game.Name} settings"),
            ct => _engine.PlanRevertAsync(RevertRequest.For(Game.Id), ct));
        GameSettingsMemory.Forget(settings, game, result);
        await LoadAsync();
        OnPropertyChanged(nameof(CanRestore));
    }

    /// <summary>Reads the file again. A call while a read is still under way joins that read.</summary>
    public Task LoadAsync()
    {
        Task? loading = _loading;
        // A new read starts only when none has run or the last one has finished; otherwise the
        // caller gets the running task.
        if (loading is null || loading.IsCompleted)
            return _loading = ReadAsync();
        return loading;
    }

    /// <summary>Put this PC's recommended values in the rows. The file is saved afterwards like any other choice.</summary>
    [RelayCommand(CanExecute = nameof(IsReady))]
    private void Recommended()
    {
        List<string> filled = [];
        foreach (GameSettingRow row in Rows.Where(r => r.IsAvailable))
        {
            // A row without a Recommend function, or whose recommended value matches no choice, is
            // skipped and keeps its selection.
            string? wanted = row.Setting.Recommend?.Invoke(_system.Current);
            if (wanted is null) continue;
            GameValueChoice? choice = row.Choices.FirstOrDefault(c => c.Value == wanted);
            if (choice is null) continue;
            row.Selected = choice;
            filled.Add($"{row.Label}: {choice.Label}");
        }
        RecommendedNote = filled.Count > 0
            ? Loc.T($"Filled in for this PC: {String.Join(", ", filled)}. Everything else stays as it is. Check below, then Save.")
            : Loc.T("Nothing to fill in: this game's file doesn't have the settings we'd recommend.");
    }

    private async Task ReadAsync()
    {
        IsLoading = true;
        FileStatus = Loc.T("Loading…");
        try
        {
            // Engine, system info and game are copied into locals so the background lambda does
            // not touch the view model's members.
            IMachineReader machine = _engine.Machine;
            SystemInfo system = _system.Current;
            GameFileGame game = Game;

            (int Files, byte[]? Bytes, bool Running) = await Background.RunAsync(
                $"Reading the {game.Name} settings", () =>
                {
                    IReadOnlyList<WinPath> files = game.FilesOn(machine, system);
                    // Only the first file found is read for current values, and the
                    // running-process check is done only when that read returned bytes.
                    byte[]? bytes = files.Count > 0 ? machine.GameFiles.ReadAllBytes(files[0]) : null;
                    return (files.Count, bytes, bytes is not null && machine.GameFiles.AnyProcessRunning(game.ProcessNames));
                }, Background.ReadTimeout);

            foreach (GameSettingRow row in Rows)
                row.ShowCurrent(Bytes is null ? null : GameFileSettings.Current(game, row.Setting, Bytes));
            Changed();

            // The checks run in order: user mismatch, then missing file, then running process, and
            // only when all three pass does IsReady become true. For example, Files = 3 gives the
            // plural accounts message.
            if (system.Session.UserMismatch)
                Set(false, Loc.T("Game settings are per user: run Orbit Tuner from your own Windows account."));
            else if (Bytes is null)
                Set(false, Loc.T($"The {game.Name} settings file wasn't found. Launch {game.Name} once, close it, then come back."));
            else if (Running)
                Set(false, Loc.T($"{game.Name} is running. Close it to save or restore settings."));
            else
                Set(true, Files == 1
                    ? Loc.T($"Found the {game.Name} settings.")
                    : Loc.T(Files,
                        $"Found the {game.Name} settings for {Files} account. Each one is changed.",
                        $"Found the {game.Name} settings for {Files} accounts. Each one is changed."));
        }
        catch (TimeoutException)
        {
            // A timeout leaves the form not ready; other exceptions are not caught here, and the
            // finally block still clears IsLoading.
            Set(false, Background.TimeoutText(Loc.T($"Reading the {Game.Name} settings"), Background.ReadTimeout));
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Setting IsReady re-evaluates Save and Recommended through the generated change
    /// notifications.
    /// </summary>
    private void Set(bool ready, string status) { FileStatus = status; IsReady = ready; }
}
