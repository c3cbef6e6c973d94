using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GarteVia.Core.Crosshair;
using GarteVia.Core.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

public sealed partial class CrosshairViewModel : PageViewModel, ICrosshairLibrary
{
    /// <summary>The running game's name: its profile's name when it has one,
    /// otherwise the name derived from its program.</summary>
    public string? ActiveGameName =>
        _activeGame is null ? null : ActiveProfile?.Name ?? CrosshairGameProfiles.NameOf(_activeGame);

    /// <summary>Redraw the overlay, refresh the selection and the profile
    /// rows, and raise the status properties.</summary>
    private void ProfilesChanged(bool redraw = true)
    {
        // Redraw comes first so the status properties raised below describe what is now on screen.
        if (redraw) ShowNow();
        RefreshSelection();
        RefreshProfileRows();
        foreach (string name in new[]
        {
            nameof(ShownDesign),
            nameof(InUseName),
            nameof(InUseKind),
            nameof(IsProfileInUse),
            nameof(IsOverridden),
            nameof(ActiveGameName),
            nameof(ProfileStatus),
            nameof(UseGameCrosshairText),
            nameof(CanAddRunningGame),
            nameof(AddRunningGameText),
            nameof(TabHint),
            nameof(AutoSwitch),
            nameof(DefaultCrosshair),
            nameof(HasProfiles),
            nameof(GameBanner),
            nameof(HasGameBanner),
            nameof(InUseDefaultText),
            nameof(InUseDefaultTip),
            nameof(DefaultCrosshairNote),
            nameof(ScaleNote),
        })
        {
            OnPropertyChanged(name);
        }
        // Its CanExecute depends on IsOverridden and ProfileTile, which the change above may have
        // altered.
        UseGameCrosshairCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Once the running game's own crosshair has a tile, a manual pick overrides it for this game
    /// only; with no tile there is nothing to override.
    /// </summary>
    private void NoteManualChoice()
    {
        if (ProfileTile is not null) SetOverride(_activeGame);
    }

    /// <summary>Turn the running game's own crosshair back on, after the
    /// player picked another.</summary>
    [RelayCommand(CanExecute = nameof(CanUseGameCrosshair))]
    private void UseGameCrosshair()
    {
        // Guarded again because the command can be invoked without a fresh CanExecute check.
        if (!CanUseGameCrosshair()) return;
        SetOverride(null);
        ProfilesChanged();
    }

    /// <summary>
    /// Only meaningful while the player has overridden a game crosshair that still has a tile to go
    /// back to.
    /// </summary>
    private bool CanUseGameCrosshair() => IsOverridden && ProfileTile is not null;

    /// <summary>"Use {game}'s crosshair" · <see cref="ActiveGameName"/>.</summary>
    public string UseGameCrosshairText => Loc.T($"Use {ActiveGameName}'s crosshair");

    /// <summary>The Switching page's verdict on what is showing right now:
    /// which crosshair, in which game, and why.</summary>
    public string ProfileStatus
    {
        get
        {
            // Falls back to the tile being edited, then to a generic name, when the shown
            // crosshair has no tile.
            string shown = Tiles.FirstOrDefault(t => t.Id == Shown(Current).Item2)?.Name
                ?? EditingTile?.Name ?? Loc.T("Your crosshair");
            if (!Current.AutoSwitch)
            {
                return Loc.T($"Switching is off: {shown} shows in every game.");
            }
            if (_activeGame is null)
            {
                return Current.GameProfiles.Count != 0
                    ? Loc.T($"No game is running: {shown} shows. A game with its own crosshair switches to it by itself.")
                    : Loc.T("Give a game its own crosshair, and it shows by itself whenever that game runs.");
            }
            string? game = ActiveGameName;
            if (ActiveProfile is null)
            {
                return Loc.T($"{game} is running. It has no crosshair of its own, so {shown} shows.");
            }
            // The profile exists but its crosshair has no tile, so the default shows instead.
            if (ProfileTile is null)
            {
                return Loc.T($"{game}'s crosshair was deleted or needs Plus, so {shown} shows. Pick another for {game} below.");
            }
            if (!IsOverridden)
            {
                return Loc.T($"{game} is running: its own crosshair, {ProfileTile.Name}, is showing. Your default, {shown}, comes back when it closes.");
            }
            return Loc.T($"{game} is running, but you picked {shown}: it shows now, and as your default it stays after {game} closes. {game}'s own comes back the next time it starts.");
        }
    }

    public string? GameBanner
    {
        get
        {
            string? game = ActiveGameName;
            string shown = DefaultCrosshair?.Name ?? EditingTile?.Name ?? Loc.T("Your crosshair");
            // IsProfileInUse implies ProfileTile is set, which the null-forgiving access relies
            // on.
            if (IsProfileInUse)
            {
                return Loc.T($"{game} is running, so its own crosshair, {ProfileTile!.Name}, is showing. Picking or changing one here shows it in {game} now and also makes it your default: the one that shows after {game} closes.");
            }
            if (!IsOverridden || ProfileTile is null)
            {
                return null;
            }
            return Loc.T($"You picked {shown} while {game} runs. It's your default too, so it stays after {game} closes. {game}'s own, {ProfileTile.Name}, comes back the next time it starts.");
        }
    }

    /// <summary>
    /// The banner only applies on the tabs where picking a crosshair also changes the default.
    /// </summary>
    public bool HasGameBanner => GameBanner is not null && Tab is CrosshairTab.Crosshairs or CrosshairTab.Settings;

    public string? InUseDefaultText =>
        IsProfileInUse && DefaultCrosshair is { } d ? Loc.T($"Default: {d.Name}") : null;

    public string InUseDefaultTip => Loc.T($"Shows after {ActiveGameName} closes");

    public string DefaultCrosshairNote =>
        IsProfileInUse
            ? Loc.T($"Shows after {ActiveGameName} closes. Changing it here doesn't change {ActiveGameName}'s crosshair.")
        : IsOverridden
            ? Loc.T($"Showing in {ActiveGameName} now instead of its own, and after it closes.")
            : Loc.T("Shows when no game with its own is running. It's the one in use on the Crosshairs tab.");

    [RelayCommand]
    private void ChangeDefaultOnly() => Tab = CrosshairTab.Settings;

    /// <summary>True while a game is running that has no crosshair of its
    /// own and there is room for one.</summary>
    public bool CanAddRunningGame =>
        _activeGame is not null && CrosshairGameProfiles.For(Current.GameProfiles, _activeGame) is null &&
        Current.GameProfiles.Count < 50;

    /// <summary>"Give {game} its own crosshair" · <see cref="ActiveGameName"/>.</summary>
    public string AddRunningGameText => Loc.T($"Give {ActiveGameName} its own crosshair");

    public bool AutoSwitch
    {
        get => Current.AutoSwitch;
        set
        {
            // Skips saving and the full refresh when the value has not changed.
            if (value == Current.AutoSwitch) return;
            Save(c => c with { AutoSwitch = value });
            // The tiles redraw: what they say about themselves (a crosshair
            // that is the one showing for the running game, or that a
            // switch-away would add a game to) depends on the switch.
            ProfilesChanged();
        }
    }

    /// <summary>Every crosshair a game can be given: the tiles that are not
    /// locked.</summary>
    public IReadOnlyList<CrosshairTileViewModel> CrosshairChoices
    {
        get
        {
            List<CrosshairTileViewModel> list = new();
            list.AddRange(Tiles.Where(t => !t.IsLocked));
            return list.AsReadOnly();
        }
    }

    /// <summary>The tile that shows when no game with its own crosshair is
    /// running. <see langword="null"/> while that crosshair has no tile.
    /// Setting it picks that tile, unless it is locked.</summary>
    public CrosshairTileViewModel? DefaultCrosshair
    {
        get => Tiles.FirstOrDefault(t => t.Id == Shown(Current).Item2);
        // Picking is asynchronous and may be declined, so the setter only starts it;
        // PickDefaultAsync raises the property change either way so a bound selector snaps back to
        // the real value.
        set { if (value is not null && value.Id != Shown(Current).Item2) _ = PickDefaultAsync(value); }
    }

    private async Task PickDefaultAsync(CrosshairTileViewModel tile)
    {
        // Locked tiles are never applied, and the player may refuse to leave unsaved edits.
        if (!tile.IsLocked && await ConfirmLeaveAsync())
        {
            UseTile(tile, true, false);
        }
        OnPropertyChanged(nameof(DefaultCrosshair));
    }

    /// <summary>True while any game has its own crosshair.</summary>
    public bool HasProfiles => Current.GameProfiles.Count > 0;

    /// <summary>Rebuilds every profile row from the current settings: which
    /// game, which crosshair it has, and whether it is the one running.</summary>
    private void RefreshProfileRows()
    {
        // Read once so every row shares the same list instance of unlocked tiles.
        IReadOnlyList<CrosshairTileViewModel> choices = CrosshairChoices;
        ProfileRows.Clear();
        foreach (CrosshairGameProfile profile in Current.GameProfiles)
        {
            ProfileRows.Add(new CrosshairProfileRow(
                profile,
                choices,
                choices.FirstOrDefault(t => t.Id == profile.Crosshair),
                profile.Matches(_activeGame),
                ChangeProfile,
                RemoveProfile));
        }
        OnPropertyChanged(nameof(HasProfiles));
        OnPropertyChanged(nameof(CrosshairChoices));
    }

    /// <summary>Gives the row's game another crosshair of its own.</summary>
    private void ChangeProfile(CrosshairProfileRow row, CrosshairTileViewModel crosshair)
    {
        // Profiles are matched by record equality, so the old value is kept to find and replace it
        // in the saved list.
        CrosshairGameProfile before = row.Profile;
        CrosshairGameProfile after = before with { Crosshair = crosshair.Id };
        row.Profile = after;
        Save(c => c with
        {
            GameProfiles = [.. c.GameProfiles.Select(p => p == before ? after : p)],
        });
        ProfileMessage = Loc.T($"{after.Name} now has {crosshair.Name}.");
        // Only this row's profile changed and the row was already updated in place, so rows are
        // not rebuilt; the row the player is editing keeps its state.
        ProfilesChangedKeepingRows();
    }

    /// <summary>Takes away the row's game's own crosshair.</summary>
    private void RemoveProfile(CrosshairProfileRow row)
    {
        // Removes every profile equal to the row's, matched by record equality.
        Save(c => c with
        {
            GameProfiles = [.. c.GameProfiles.Where(p => p != row.Profile)],
        });
        ProfileMessage = Loc.T(
            $"{row.Name} has no crosshair of its own now: {DefaultCrosshair?.Name ?? Loc.T("your crosshair")} shows in it.");
        // Rows are rebuilt here, unlike in ChangeProfile, since one row has to disappear.
        ProfilesChanged();
    }

    /// <summary>Like <see cref="ProfilesChanged"/> but leaves the profile
    /// rows as they are.</summary>
    private void ProfilesChangedKeepingRows()
    {
        ShowNow();
        RefreshSelection();
        foreach (string name in new[]
        {
            nameof(ShownDesign),
            nameof(InUseName),
            nameof(InUseKind),
            nameof(IsProfileInUse),
            nameof(ProfileStatus),
            nameof(TabHint),
            nameof(GameBanner),
            nameof(HasGameBanner),
            nameof(InUseDefaultText),
            nameof(DefaultCrosshairNote),
            nameof(ScaleNote),
        })
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>The last answer about adding, changing or removing a game's
    /// own crosshair.</summary>
    [ObservableProperty]
    public partial string? ProfileMessage { get; private set; }

    /// <summary>True while the player is picking the game and crosshair for a
    /// profile that will be added.</summary>
    [ObservableProperty]
    public partial bool IsAddingProfile { get; private set; }

    /// <summary>The game to run the chosen crosshair in.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AddProfileCommand))]
    public partial CrosshairGameChoice? NewProfileGame { get; set; }

    /// <summary>The crosshair the new profile gives the game.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AddProfileCommand))]
    public partial CrosshairTileViewModel? NewProfileCrosshair { get; set; }

    /// <summary>Opens the add form, with the running game (or the first
    /// listed one) selected and the default crosshair selected. Each open
    /// re-reads <see cref="InstalledGames"/> off the UI thread; the game the
    /// player picked survives the refresh.</summary>
    [RelayCommand]
    private async Task StartAddProfileAsync()
    {
        ProfileMessage = null;
        // Same 50-profile cap as CanAddProfile, reported to the player instead of silently
        // disabling.
        if (Current.GameProfiles.Count >= 50)
        {
            ProfileMessage = Loc.T("That's the most games with their own crosshair. Remove one to add another.");
            return;
        }
        // Filled first without the installed games so the form opens at once with the running
        // game, before the slower scan returns.
        FillGameChoices([]);
        NewProfileCrosshair = DefaultCrosshair ?? CrosshairChoices.FirstOrDefault();
        IsAddingProfile = true;
        if (InstalledGames is not { } scan)
        {
            return;
        }

        // Errors reading the game list leave the field with only the running game (or nothing)
        // instead of failing the command; other exception types still propagate.
        IReadOnlyList<CrosshairGameChoice> games = await Task.Run(() =>
        {
            try { return scan(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
            { return []; }
        });
        // Read before FillGameChoices, which overwrites NewProfileGame with the first choice.
        CrosshairGameChoice? picked = NewProfileGame;
        FillGameChoices(games);
        // The scan ran off the UI thread while the player could change the game field, so the
        // earlier pick is matched against the fresh list; if it is gone it is kept anyway, and
        // only with no pick does the first refilled choice stay selected.
        NewProfileGame = GameChoices.FirstOrDefault(g => g == picked)
            ?? picked
            ?? NewProfileGame;
    }

    /// <summary>Refills the game field: the running game, when it has no
    /// crosshair of its own, first, then the installed ones; and selects the
    /// first.</summary>
    private void FillGameChoices(IReadOnlyList<CrosshairGameChoice> installed)
    {
        // Only a running game without its own crosshair is offered, since one that has one would
        // just duplicate its profile.
        CrosshairGameChoice? running = _activeGame is not null && CrosshairGameProfiles.For(Current.GameProfiles, _activeGame) is null
            ? new CrosshairGameChoice(CrosshairGameProfiles.NameOf(_activeGame), [_activeGame])
            : null;
        GameChoices.Clear();
        // The running game is sorted first, so FillGameChoices selects it by default; OrderBy is
        // stable, so the installed games keep their order.
        foreach (CrosshairGameChoice g in CrosshairGameProfiles.Choices(
            running is null ? installed : new[] { running }.Concat(installed), Current.GameProfiles)
            .OrderBy(g => g == running ? 0 : 1))
        {
            GameChoices.Add(g);
        }
        NewProfileGame = GameChoices.FirstOrDefault();
    }

    [RelayCommand(CanExecute = nameof(CanAddProfile))]
    private void AddProfile()
    {
        if (!CanAddProfile() || NewProfileGame is not { } game || NewProfileCrosshair is not { } crosshair)
        {
            return;
        }
        Save(c =>
        {
            // Copies the list so the settings record passed in is not mutated; Save gets a new
            // record built from the copy.
            List<CrosshairGameProfile> profiles = [.. c.GameProfiles];
            // A game is matched by its first program only, so an existing profile for that program
            // gets the new crosshair rather than a duplicate entry.
            int existing = profiles.FindIndex(p => p.Matches(game.Programs[0]));
            if (existing < 0) profiles.Add(new(game.Name, game.Programs, crosshair.Id));
            else profiles[existing] = profiles[existing] with { Crosshair = crosshair.Id };
            return c with { GameProfiles = [.. profiles] };
        });
        IsAddingProfile = false;
        ProfileMessage = Loc.T($"{game.Name} now has {crosshair.Name}. It shows by itself whenever {game.Name} runs.");
        ProfilesChanged();
    }

    /// <summary>
    /// The 50-profile cap and the no-existing-profile rule are checked here as well as in
    /// StartAddProfileAsync, because profiles can change while the form stays open.
    /// </summary>
    private bool CanAddProfile() =>
        NewProfileGame is { } game &&
        NewProfileCrosshair is { IsLocked: false } &&
        Current.GameProfiles.Count < 50 &&
        CrosshairGameProfiles.For(Current.GameProfiles, game.Programs[0]) is null;

    [RelayCommand]
    private void CancelAddProfile() => IsAddingProfile = false;

    [RelayCommand]
    private async Task AddRunningGameAsync()
    {
        await StartAddProfileAsync();
        // Switches tab after the scan, so the form is already filled when the Settings tab
        // appears.
        Tab = CrosshairTab.Settings;
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(KeyButtonText))]
    public partial bool IsCapturingKey { get; private set; }

    /// <summary>Why the captured key can't control the app, if it can't.</summary>
    [ObservableProperty]
    public partial string? KeyProblem { get; private set; }

    /// <summary>The key button's caption: the key's name, or a prompt while
    /// capturing for it. Recomputed with <see cref="IsCapturingKey"/>.</summary>
    public string KeyButtonText =>
        IsCapturingKey && _keyTarget == KeyTarget.ShowHide ? Loc.T("Press a key…") : KeyName;

    /// <summary>True while the key button shows the default key, F8, and
    /// has nothing to reset.</summary>
    public bool IsDefaultKey => KeyName == CrosshairKeys.Default;

    [RelayCommand]
    private void StartKeyCapture()
        => BeginKeyCapture(KeyTarget.ShowHide, -1);

    /// <summary>Releases the overlay's global keys so the pressed key reaches
    /// the page, and puts the button for <paramref name="target"/> into
    /// capture mode.</summary>
    private void BeginKeyCapture(KeyTarget target, int shortcut)
    {
        KeyProblem = null;
        // Keys are released only when capture starts, not when switching targets mid-capture, and
        // only while the overlay is running.
        if (!IsCapturingKey && _running && _overlay is not null)
        {
            _overlay.UnregisterKey();
            _overlay.UnregisterNudgeKeys();
            _overlay.UnregisterShortcutKeys();
        }
        (_keyTarget, _keyShortcut) = (target, shortcut);
        IsCapturingKey = true;
        RefreshKeyTexts();
    }

    [RelayCommand]
    private void CancelKeyCapture()
    {
        KeyProblem = null;
        EndKeyCapture();
    }

    /// <summary>Leaves capture mode and puts the hotkeys back into the system.
    /// A no-op outside capture mode.</summary>
    private void EndKeyCapture()
    {
        // Prevents registering the hotkeys twice when called outside capture mode.
        if (!IsCapturingKey) return;
        IsCapturingKey = false;
        _keyTarget = KeyTarget.ShowHide;
        _keyShortcut = -1;
        // Nudge keys come back only when enabled in the settings; the show/hide key and shortcuts
        // always do.
        if (_running && _overlay is not null)
        {
            RegisterKey();
            if (Current.NudgeKeys)
                RegisterNudgeKeys();
            RegisterShortcuts();
        }
        RefreshKeyTexts();
    }

    [RelayCommand]
    private void ResetKey()
    {
        KeyProblem = null;
        // Sets the key before ending capture so re-registration uses F8.
        SetKey(CrosshairKeys.Default);
        EndKeyCapture();
    }
}
