using GarteVia.Core.Engine;
using GarteVia.Core.Games;
using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Cards;

public sealed partial class ChangedBackWatcher : ObservableObject
{
    // How long after startup we look. Most tweaks keep; a Windows update is what undoes
    // them, and it runs before the first time this app opens rather than while it is.
    public TimeSpan CheckAfter { get; init; } = TimeSpan.FromSeconds(30);

    private readonly TweakEngine _engine;
    private readonly TweakCardStore _cards;
    private readonly SettingsStore _settings;
    private readonly TimeProvider _time;
    private readonly bool _windowsUpdated;
    private readonly string _build;
    private string _dismissed;
    private string _gameResetDismissed;

    public ChangedBackWatcher(
        TweakEngine engine, TweakCardStore cards, SettingsStore settings, ISystemSnapshot system,
        TimeProvider? time = null)
    {
        ArgumentNullException.ThrowIfNull(system);
        _engine = engine;
        _cards = cards;
        _settings = settings;
        _time = time ?? TimeProvider.System;
        _build = $"{system.Current.Os.Build}.{system.Current.Os.Ubr}";

        var settingsNow = settings.Load();
        _dismissed = settingsNow.ChangedBackDismissed;

        // The build is read here, at startup, and compared with the one seen last time.
        // Remembered so nobody hears about the same update twice.
        _windowsUpdated = settingsNow.LastWindowsBuild is not null
                          && settingsNow.LastWindowsBuild != _build;
        // Saved only when the build differs and Build is above zero, so a failed or empty OS read
        // never overwrites the last known build. The first run stores a build without counting as
        // an update, because the check just above needs a previous value.
        if (settingsNow.LastWindowsBuild != _build && system.Current.Os.Build > 0)
            settings.Save(settingsNow with { LastWindowsBuild = _build });

        // Every card refresh rebuilds both banners, so the banners always reflect the most recent
        // scan. The same happens once at construction, so they are correct from the start.
        cards.Refreshed += (_, _) => Update();
        Update();
    }

    public bool WindowsUpdated => _windowsUpdated;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ReapplyCommand))]
    public partial IReadOnlyList<TweakId> ChangedBack { get; private set; } = [];

    [ObservableProperty] public partial bool IsVisible { get; private set; }
    [ObservableProperty] public partial string Title { get; private set; } = string.Empty;
    [ObservableProperty] public partial string Message { get; private set; } = string.Empty;

    // Which ones, not how many: dismissing a banner about three tweaks should not
    // silence the next one about four, and should not stay silent if one comes back
    // and another goes.
    private string Key => string.Join(",", ChangedBack.Select(t => t.Value).Order(StringComparer.Ordinal));

    /// <summary>
    /// The check after startup, once <see cref="CheckAfter"/> has passed, followed by the
    /// automatic re-apply.
    /// </summary>
    public async Task CheckAppliedAsync()
    {
        // A zero or negative CheckAfter skips the wait. Waiting through the injected TimeProvider
        // lets a test advance the delay without real time passing.
        if (CheckAfter > TimeSpan.Zero) await Task.Delay(CheckAfter, _time).ConfigureAwait(true);
        // No "clicked this session, don't warn about this yet" here, unlike the filter: the
        // banner waits thirty seconds, so the click has long settled either way.
        await _cards.EnsureCheckedAsync([.. _cards.Cards.Where(c => c.HasUndo && !RetiredTweaks.IsRetired(c.Tweak)).Select(c => c.Id)], evenWhileGaming: false).ConfigureAwait(true);

        // After the scan, so the banner this surfaces is already up to date.
        await ReapplyAutomaticallyAsync().ConfigureAwait(true);
    }

    // Applied again where a Windows update set the user's choice back, so that choosing a
    // tweak means something rather than being an invitation to do the job twice.
    //
    // It only goes this far for tweaks below the High risk level, and only once per tweak
    // and Windows build. The rest stay the nudge they have always been.
    public Task ReapplyAutomaticallyAsync()
    {
        var saved = _settings.Load();
        if (!saved.AutoReapply) return Task.CompletedTask;

        // The list is materialised before the await, so a refresh during the run cannot change
        // which tweaks get marked afterwards.
        var ids = _cards.Cards
                        .Where(c => ChangedBack.Contains(c.Id) && c.Tweak.Risk < Risk.High
                                                               && !saved.AutoReapplied.Contains(Mark(c.Id)))
                        .Select(c => c.Id)
                        .ToList();
        if (ids.Count == 0) return Task.CompletedTask;

        return Run();

        async Task Run()
        {
            // Loc.T picks the singular or plural text from the count. With exactly one id the
            // singular wording is shown.
            var done = await RunReapplyAsync(ids, Loc.T(ids.Count, $"Re-applying a tweak that was set back",
                                                   $"Re-applying {ids.Count} tweaks that were set back"))
                .ConfigureAwait(true);

            // Asked once. If the re-apply fails the next scan reports it like any other
            // change back, rather than trying again on every launch.
            if (!done) return;
            // Settings are loaded again after the run instead of reusing the earlier copy. This
            // avoids overwriting anything saved while the plans ran.
            var current = _settings.Load();
            _settings.Save(current with
                           {
                               AutoReapplied = [.. current.AutoReapplied.Where(m => m.EndsWith("@" + _build, StringComparison.Ordinal)), .. ids.Select(Mark)],
                           });
            Update();
        }
    }

    // Tweak plus build, so the mark survives a later update, when "set it back to default"
    // stops meaning the same thing and does again what our Apply just did.
    private string Mark(TweakId id) => $"{id.Value}@{_build}";

    // The same, for the Games group, where what is offered is putting the user's own settings
    // back rather than putting Windows back the way it was.
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveGamesAgainCommand))]
    public partial IReadOnlyList<TweakId> GamesReset { get; private set; } = [];

    [ObservableProperty] public partial bool IsGameResetVisible { get; private set; }
    [ObservableProperty] public partial string GameResetTitle { get; private set; } = string.Empty;
    [ObservableProperty] public partial string GameResetMessage { get; private set; } = string.Empty;

    private string GameResetKey => string.Join(",", GamesReset.Select(t => t.Value).Order(StringComparer.Ordinal));

    private void UpdateGames()
    {
        var saved = _settings.Load().GameSettingsSaved;

        // We only know the user's own saved settings for a game they saved from here, so the
        // other cards never have a "save them again" to offer and stay out of this.
        var affected = _cards.Cards.Where(c => c.HasUndo && c.Tweak.Category == TweakCategory.Games
                                               && saved.ContainsKey(c.Id.Value)
                                               && c.StatusKind is TweakStatusKind.ChangedOutsideApp or TweakStatusKind.NotApplied)
                             .ToList();
        GamesReset = affected.Select(c => c.Id).ToList();

        var names = affected.Select(c => GameName(c.Tweak)).ToList();
        GameResetTitle = Loc.T(names.Count, $"A game changed your settings back",
                               $"{names.Count} games changed your settings back");
        GameResetMessage = names.Count switch
        {
            0 => string.Empty,
            1 => Loc.T($"{names[0]} changed the settings you saved on Game Settings back, often after an update or from its cloud-saved settings."),
            _ => Loc.T($"{string.Join(", ", names)} changed the settings you saved on Game Settings back, often after an update or from their cloud-saved settings.")
        };

        // A dismissal made this session wins over the stored one. With no session dismissal it
        // falls back to settings, so a dismissal from an earlier launch still applies while the
        // set of games is unchanged.
        IsGameResetVisible = names.Count > 0 && (_gameResetDismissed ?? _settings.Load().GameResetDismissed) != GameResetKey;
    }

    /// <summary>
    /// Only GameFileSettingsTweak carries its game. Every other Games card that reaches here is
    /// shown under the fixed name.
    /// </summary>
    private static string GameName(ITweak tweak) => tweak is GameFileSettingsTweak game ? game.Game.Name : "Fortnite";

    private bool HasGamesReset() => GamesReset.Count > 0;

    [RelayCommand(CanExecute = nameof(HasGamesReset))]
    private async Task SaveGamesAgainAsync()
    {
        var saved = _settings.Load().GameSettingsSaved;

        // Only the ones we actually saved a change for. The rest keep playing wherever the
        // game last put them.
        var ids = GamesReset.Where(id => saved.ContainsKey(id.Value)).ToList();

        // Lower first, so the file ends holding the user's own settings rather than a
        // leftover of ours that the restore happened to cover.
        await _cards.RunPlansAsync(Loc.T("Saving your game settings again"),
            [.. ids.Select(id => (Func<CancellationToken, Task<ChangePlan>>)(ct => _engine.PlanRevertAsync(RevertRequest.For(id), ct))),
             ct => _engine.PlanApplyAsync(new(ids, null, ids.ToDictionary(id => id, id => saved[id.Value])), ct)]);
    }

    // Nothing is rolled back here, unlike the tweaks: the values in the file were put
    // there by the game itself, not by us, so "restoring the default" would just be the
    // game's own choice undone on a loop.
    public void DismissGameReset()
    {
        // Kept in memory as well as saved, so UpdateGames does not read settings again for the
        // rest of the session.
        _gameResetDismissed = GameResetKey;
        _settings.Save(_settings.Load() with { GameResetDismissed = _gameResetDismissed });
        IsGameResetVisible = false;
    }

    private void Update()
    {
        UpdateGames();

        var affected = _cards.Cards.Where(c => c.HasUndo && !RetiredTweaks.IsRetired(c.Tweak)
                                               && c.Tweak.Choice is null   // a choice tweak's `Reverted` just means it is back at Windows' default; that is rollback, not something the user changed back
                                               && c.StatusKind is TweakStatusKind.ChangedOutsideApp or TweakStatusKind.NotApplied)
                              .ToList();
        ChangedBack = affected.Select(c => c.Id).ToList();

        Title = Loc.T(affected.Count, $"A tweak was changed back", $"{affected.Count} tweaks were changed back");
        Message = affected.Count == 0
            ? string.Empty
            : Describe(affected.Select(c => TitleCase.Apply(c.Name)).ToList(), _windowsUpdated);

        // The automatic ones, where that happened already, is said in the same message
        // rather than a second line, because it is the same event.
        if (affected.Count > 0)
        {
            var auto = _settings.Load();
            // The message only mentions an automatic re-apply when a mark for this build exists.
            // That means the tweak was already re-applied once and has been set back again since.
            if (auto is not null && auto.AutoReapply
                && affected.Any(c => auto.AutoReapplied.Contains(Mark(c.Id))))
                Message += " " + (affected.Count == 1
                    ? Loc.T("It was set back again after being re-applied automatically, so this time it's up to you.")
                    : Loc.T("Some were set back again after being re-applied automatically, so this time it's up to you."));
        }

        // An empty set produces an empty Key. It never shows the banner, because the count is
        // checked first.
        IsVisible = affected.Count > 0 && _dismissed != Key;
    }

    /// <summary>
    /// "A", "A and B", "A, B and C", with the rest counted rather than listed once there
    /// are more than three. The names are passed in already in the form the user sees,
    /// since the card name and the tweak name are not the same string.
    /// </summary>
    public static string Describe(IReadOnlyList<string> names, bool windowsUpdated)
    {
        ArgumentNullException.ThrowIfNull(names);
        // With zero names this takes the last branch and indexes names[0], so callers pass at
        // least one name. Update only calls it when the count is above zero.
        string list = names.Count switch
        {
            1 => names[0],
            2 => Loc.T($"{names[0]} and {names[1]}"),
            3 => Loc.T($"{names[0]}, {names[1]} and {names[2]}"),
            _ => Loc.T($"{names[0]}, {names[1]} and {names.Count - 2} more")
        };

        // A list of items rather than a sentence fragment spliced into one, so the
        // construction is explicit whichever order the language puts things in.
        if (names.Count == 1)
            return windowsUpdated
                ? Loc.T($"{list} is no longer set the way you chose, probably by the Windows update.")
                : Loc.T($"{list} is no longer set the way you chose. A Windows update often does this.");

        return windowsUpdated
                ? Loc.T($"{list} are no longer set the way you chose, probably by the Windows update.")
                : Loc.T($"{list} are no longer set the way you chose. A Windows update often does this.");
    }

    private bool HasChangedBack() => ChangedBack.Count > 0;

    // Resolved once and passed in: each line runs as its own change, and a click registered
    // partway through must not start another.
    [RelayCommand(CanExecute = nameof(HasChangedBack))]
    private async Task ReapplyAsync()
    {
        // Captured before the first await. A refresh during the run replaces ChangedBack, but this
        // pass keeps working on the list as it was when clicked.
        var ids = ChangedBack;
        await RunReapplyAsync(ids, ids.Count == 1 ? Loc.T("Re-applying a tweak") : Loc.T("Re-applying tweaks"));
    }

    // False when the pass did not complete, so the automatic path does not go on to mark
    // the tweak as re-applied for a change that never happened.
    private async Task<bool> RunReapplyAsync(IReadOnlyList<TweakId> ids, string title)
    {
        return await _cards.RunPlansAsync(title,
                   [.. ids.Select(id => (Func<CancellationToken, Task<ChangePlan>>)(ct => _engine.PlanRevertAsync(RevertRequest.For(id), ct))),
                    ct => _engine.PlanApplyAsync(new(ids, null, null), ct)]) is not null;
    }

    /// <summary>Hides the banner until the set of changed-back tweaks is a different one.</summary>
    public void Dismiss()
    {
        // Stores the exact sorted id list. The banner reappears as soon as any tweak joins or
        // leaves the set.
        _dismissed = Key;
        _settings.Save(_settings.Load() with { ChangedBackDismissed = _dismissed });
        IsVisible = false;
    }
}
