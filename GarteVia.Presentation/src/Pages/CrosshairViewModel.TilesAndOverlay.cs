using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text.Json;
using GarteVia.Core;
using GarteVia.Core.Crosshair;
using GarteVia.Core.Localization;
using GarteVia.Presentation.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

public sealed partial class CrosshairViewModel : PageViewModel, ICrosshairLibrary
{
    /// <summary>Asks before deleting one of the player's own crosshairs.</summary>
    /// <remarks>Bundled ones can't be deleted, so the button is off for them.</remarks>
    [RelayCommand(CanExecute = nameof(CanDelete))]
    private async Task DeleteAsync()
    {
        // This is checked again because the command can run after the tile has changed. The dialog
        // can also be refused.
        if (!CanDelete() || EditingOwn is not { } own) return;
        if (!await ConfirmDeleteAsync(own)) return;

        DeleteSaved(own);
    }

    /// <summary>
    /// Only the player's own crosshairs are deletable.
    /// </summary>
    private bool CanDelete() => EditingOwn is not null;

    /// <summary>
    /// Starts again from the first preset, after asking about unsaved changes, and opens the Designer.
    /// </summary>
    [RelayCommand]
    private async Task NewCrosshairAsync()
    {
        if (!await ConfirmLeaveAsync()) return;
        // Starting a new crosshair doesn't count as use, so the first preset isn't pushed into
        // Recent.
        UseTile(Presets[0], countAsUsed: false);
        Tab = CrosshairTab.Designer;
    }

    private CrosshairTileViewModel SavedTile(SavedCrosshair saved) => new(
        saved.Id, saved.Name, saved.Design.Clamped(), true,
        isLocked: () => false,
        isFreePlan: () => Lock.IsLocked,
        pick: PickTile, edit: EditTile) { Library = this };

    private void DeleteSaved(CrosshairTileViewModel tile)
    {
        // The position is taken before the tile is removed, because ForgetDeleted needs the index
        // it had.
        var was = Saved.IndexOf(tile);
        var saved = Current.Saved.First(s => s.Id == tile.Id);
        Saved.Remove(tile);
        // After the delete, a tile that still matches the design on screen becomes the selection.
        // With none, nothing is selected.
        var same = Tiles.FirstOrDefault(t => t.Design == Current.Design)?.Id;
        Save(c => c with { Selected = same });
        _editingId = same;
        ForgetDeleted(saved, was);
        _typedName = null;
        DesignerMessage = Loc.T($"Deleted {tile.Name}");
        OnPropertyChanged(nameof(HasSaved));
        DesignChanged();
        AimChanged();
    }

    private void PickTile(CrosshairTileViewModel tile) => _ = PickTileAsync(tile);

    /// <summary>Puts a crosshair on screen without opening it; a locked one opens the upgrade page.</summary>
    private async Task PickTileAsync(CrosshairTileViewModel tile)
    {
        if (tile.IsLocked) { Lock.ShowUpgradeCommand.Execute(null); return; }
        if (!await ConfirmLeaveAsync()) return;
        UseTile(tile, countAsUsed: true);
    }

    private void UseTile(CrosshairTileViewModel tile, bool countAsUsed, bool manual = true)
    {
        // An open gesture is closed first, so a drag can't run across a switch to another
        // crosshair.
        EndChange();
        if (manual) NoteManualChoice();
        _editingId = tile.Id;
        _typedName = null;
        DesignerMessage = null;
        ForgetHistory();
        // -1 leaves no layer selected in the newly loaded design.
        SelectedLayerIndex = -1;
        Save(c => c with { Design = tile.Design, Selected = tile.Id, Recent = countAsUsed ? UsedNow(c.Recent, tile.Id) : c.Recent });
        DesignChanged();
        if (!IsFiltering) RefreshRecent();
    }

    private void EditTile(CrosshairTileViewModel tile) => _ = EditTileAsync(tile);

    /// <summary>Opens a crosshair; a locked one opens the upgrade page instead.</summary>
    private async Task EditTileAsync(CrosshairTileViewModel tile)
    {
        if (tile.IsLocked) { Lock.ShowUpgradeCommand.Execute(null); return; }
        // Opening the tile that is already being edited keeps its unsaved changes, without asking,
        // and just moves to the Designer.
        if (tile.Id == EditingTile?.Id && HasUnsavedChanges) { Tab = CrosshairTab.Designer; return; }
        if (!await ConfirmLeaveAsync()) return;
        UseTile(tile, countAsUsed: true);
        Tab = CrosshairTab.Designer;
    }

    private void Edit(Func<CrosshairDesign, CrosshairDesign> change)
    {
        var current = Current;
        var before = Design;
        // The edit is clamped before the comparison, so a change that the limits undo, such as
        // pushing a slider past its end, leaves no history entry.
        var design = change(before).Clamped();
        if (design == before) return;

        // Remembered before the redo list is cleared; within a gesture only its first edit is kept.
        RememberForEdit(before);
        // Any new edit drops the redo branch, as usual for undo and redo.
        _redo.Clear();
        // Editing a pick keeps the pick.
        if (_editingId is null) _editingId = current.Selected;
        Apply(design);
    }

    /// <summary>Puts a design on screen, selecting the unlocked tile it matches, if any.</summary>
    private void Apply(CrosshairDesign design)
    {
        NoteManualChoice();
        // Locked tiles are never selected by matching, even when their design is identical.
        var match = Tiles.FirstOrDefault(t => t.Design == design && !t.IsLocked);
        Save(c => c with
        {
            Design = design,
            // A crosshair you've edited isn't the one you picked: highlighting Dot for lines that
            // aren't a dot any more would be a claim the app can't back up (#3).
            Selected = match?.Id,
        });
        DesignerMessage = null;
        DesignChanged();
    }

    private void DesignChanged()
    {
        ShowNow();
        RefreshSelection();
        foreach (var name in new[] { nameof(Design), nameof(Length), nameof(Gap), nameof(Thickness),
            nameof(Outline), nameof(Dot), nameof(Circle), nameof(SeeThrough),
            nameof(TopLine), nameof(RightLine), nameof(LeftLine), nameof(BottomLine),
            nameof(LinesOn), nameof(DotOn), nameof(CircleOn),
            nameof(ColorText), nameof(LengthText), nameof(GapText), nameof(ThicknessText),
            nameof(OutlineText), nameof(DotText), nameof(CircleText), nameof(SeeThroughText), nameof(SizeText),
            nameof(ArmTip), nameof(InUseName), nameof(InUseKind), nameof(IsEdited), nameof(EditName),
            nameof(SaveLabel), nameof(CanSaveAsNew), nameof(AimPreviewDesign), nameof(HasUnsavedChanges), nameof(ShowUnsavedHint), nameof(ShownDesign), nameof(IsProfileInUse),
            nameof(IsOverridden), nameof(ProfileStatus), nameof(DefaultCrosshair), nameof(UseGameCrosshairText),
            nameof(TabHint), nameof(ScaleNote), nameof(GameBanner), nameof(HasGameBanner), nameof(InUseDefaultText),
            nameof(DefaultCrosshairNote) })
            OnPropertyChanged(name);
        SaveDesignCommand.NotifyCanExecuteChanged();
        SaveAsNewCommand.NotifyCanExecuteChanged();
        ResetChangesCommand.NotifyCanExecuteChanged();
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
        LayersChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        UseGameCrosshairCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Which tile carries the check box: the crosshair on screen, except while a profile is in use,
    /// where the check falls on the profile's tile.
    /// </summary>
    private void RefreshSelection()
    {
        // Shown(Current) is the design actually drawn, which may differ from Current.Design.
        var current = IsProfileInUse ? ProfileTile.Id : Shown(Current).Selected;
        foreach (var tile in Tiles) tile.IsSelected = tile.Id == current;
    }

    public bool OnlyOverGames
    {
        get => Current.OnlyOverGames;
        set
        {
            if (value == OnlyOverGames) return;
            Save(c => c with { OnlyOverGames = value });
            ShowNow();
            OnPropertyChanged(nameof(OnlyOverGames));
            RefreshHelp();
        }
    }

    public bool HideFromRecordings
    {
        get => Current.HideFromRecordings;
        set
        {
            if (value == HideFromRecordings) return;
            Save(c => c with { HideFromRecordings = value });
            ShowNow();
            OnPropertyChanged(nameof(HideFromRecordings));
        }
    }

    // ------------------------------------------------------------
    // When aiming
    // ------------------------------------------------------------

    /// <remarks>
    /// Reads false while locked, so the switches show off; the choice itself sits in the file untouched.
    /// </remarks>
    public bool AimOn
    {
        get => Current.WhenAiming != CrosshairAimAction.Nothing && !Lock.IsLocked;
        set
        {
            // Raising the property even when nothing changes makes a toggle the player flipped
            // snap back to the real value.
            if (Lock.IsLocked || value == AimOn) { OnPropertyChanged(nameof(AimOn)); return; }
            // _aimMode is held apart from the file, so turning aiming off and on again brings back
            // the mode picked last.
            Save(c => c with { WhenAiming = value ? _aimMode : CrosshairAimAction.Nothing });
            AimChanged();
        }
    }

    public bool AimHides
    {
        get => _aimMode == CrosshairAimAction.Hide;
        set => SetAimMode(value, CrosshairAimAction.Hide);
    }

    public bool AimSwitches
    {
        get => _aimMode == CrosshairAimAction.Switch;
        set => SetAimMode(value, CrosshairAimAction.Switch);
    }

    private void SetAimMode(bool on, CrosshairAimAction mode)
    {
        // Radio buttons also send false when they are unchecked. Only the one being turned on
        // acts.
        if (!on || _aimMode == mode || Lock.IsLocked) return;
        _aimMode = mode;
        // While aiming is off, the mode is only remembered and the file keeps Nothing.
        if (Current.WhenAiming != CrosshairAimAction.Nothing)
            Save(c => c with { WhenAiming = mode });
        IsAimPickerOpen = false;
        AimChanged();
    }

    /// <summary>
    /// The crosshair switched to while aiming: the unlocked tile with the chosen id, falling back to
    /// the dot preset when there is none.
    /// </summary>
    public CrosshairTileViewModel AimTile =>
        Tiles.FirstOrDefault(t => t.Id == Current.AimCrosshair && !t.IsLocked)
        ?? Presets.Single(t => t.Id == "dot");

    /// <summary>Every crosshair the aiming choice can be: the unlocked ones.</summary>
    public IEnumerable<CrosshairTileViewModel> AimChoices => Tiles.Where(t => !t.IsLocked);

    /// <summary>Whether the crosshair menu on the aiming switch is open; shut again when the player picks from it or changes the mode.</summary>
    [ObservableProperty] private bool _isAimPickerOpen;

    [RelayCommand]
    private void ToggleAimPicker() => IsAimPickerOpen = !IsAimPickerOpen;

    /// <summary>Sets the crosshair shown while aiming; locked ones are ignored.</summary>
    [RelayCommand]
    private void PickAimCrosshair(CrosshairTileViewModel? tile)
    {
        if (tile is null || tile.IsLocked || Lock.IsLocked) return;
        Save(c => c with { AimCrosshair = tile.Id });
        IsAimPickerOpen = false;
        AimChanged();
    }

    /// <summary>
    /// The crosshair switched to while aiming when <see cref="AimSwitches"/> is on, otherwise null.
    /// </summary>
    public CrosshairDesign? AimPreviewDesign => AimSwitches ? AimTile.Design : null;

    /// <summary>Both off can't be picked: turning off the last one leaves it on.</summary>
    public bool AimMouse
    {
        get => Current.AimButtons.HasFlag(CrosshairAimButtons.Mouse);
        set => SetAimButton(CrosshairAimButtons.Mouse, value);
    }

    public bool AimController
    {
        get => Current.AimButtons.HasFlag(CrosshairAimButtons.Controller);
        set => SetAimButton(CrosshairAimButtons.Controller, value);
    }

    private void SetAimButton(CrosshairAimButtons button, bool on)
    {
        var next = on ? Current.AimButtons | button : Current.AimButtons & ~button;
        // A change that would leave no buttons is not saved. AimChanged still runs, so the
        // unticked box goes back on.
        if (next != CrosshairAimButtons.None && !Lock.IsLocked) Save(c => c with { AimButtons = next });
        AimChanged();
    }

    private void AimChanged()
    {
        ShowNow();
        foreach (var name in new[] { nameof(AimOn), nameof(AimHides), nameof(AimSwitches), nameof(AimTile), nameof(AimChoices), nameof(AimPreviewDesign), nameof(AimMouse), nameof(AimController) })
            OnPropertyChanged(name);
    }

    public int OffsetX => Current.OffsetX;
    public int OffsetY => Current.OffsetY;

    /// <summary>True when the crosshair is off the screen centre, so recentring has something to do.</summary>
    public bool IsMoved => Current.OffsetX != 0 || Current.OffsetY != 0;

    /// <summary>
    /// Where the crosshair is, in words: "Moved 30 px left, 40 px down", or for a centred one
    /// "Exact centre of the screen". Names each axis that is off centre.
    /// </summary>
    public string PositionText
    {
        get
        {
            // For example, OffsetX -30 reads "30 px left" and 0 gives null, so that axis is left
            // out of the text.
            var x = Current.OffsetX is > 0 ? Loc.T($"{Current.OffsetX} px right") : Current.OffsetX is < 0 ? Loc.T($"{-Current.OffsetX} px left") : null;
            var y = Current.OffsetY is > 0 ? Loc.T($"{Current.OffsetY} px down") : Current.OffsetY is < 0 ? Loc.T($"{-Current.OffsetY} px up") : null;
            return x is null && y is null ? Loc.T("Exact centre of the screen")
                : x is not null && y is not null ? Loc.T($"Moved {x}, {y}")
                : Loc.T($"Moved {x ?? y}");
        }
    }

    /// <summary>
    /// Moves the crosshair one pixel, in whichever direction the arrow button points, kept within
    /// 50 pixels of the centre.
    /// </summary>
    [RelayCommand]
    private void Nudge(string direction)
    {
        // An unknown direction moves nothing, but it still saves and refreshes.
        var (dx, dy) = direction switch
        {
            "left" => (-1, 0), "right" => (1, 0), "up" => (0, -1), "down" => (0, 1), _ => (0, 0),
        };
        // For example, at OffsetX 50 another "right" stays at 50. Each axis is clamped on its own.
        const int max = CrosshairSettings.MaxOffset;
        Save(c => c with
        {
            OffsetX = Math.Clamp(c.OffsetX + dx, -max, max),
            OffsetY = Math.Clamp(c.OffsetY + dy, -max, max),
        });
        PositionChanged();
    }

    /// <summary>Puts the crosshair back in the middle of the screen.</summary>
    [RelayCommand(CanExecute = nameof(IsMoved))]
    private void Recentre()
    {
        Save(c => c with { OffsetX = 0, OffsetY = 0 });
        PositionChanged();
    }

    private void PositionChanged()
    {
        ShowNow();
        OnPropertyChanged(nameof(OffsetX));
        OnPropertyChanged(nameof(OffsetY));
        OnPropertyChanged(nameof(OffsetXValue));
        OnPropertyChanged(nameof(OffsetYValue));
        OnPropertyChanged(nameof(IsMoved));
        OnPropertyChanged(nameof(PositionText));
        RecentreCommand.NotifyCanExecuteChanged();
        RefreshCurrentPosition();
    }

    private void OnPlanChanged()
    {
        foreach (var tile in Tiles) tile.RefreshLock();
        RefreshLibraryView();
        ProfilesChanged();
        OnPropertyChanged(nameof(IsAimLocked));
        DesignChanged();
        AimChanged();
        ShortcutsChanged();
    }

    private void Save(Func<CrosshairSettings, CrosshairSettings> change)
    {
        // The new settings are kept in memory before the write is tried, so a failed write loses
        // nothing while the app runs. Editing is stamped on every save so the file always records
        // which crosshair the Designer had open.
        _current = change(_current) with { Editing = _editingId };
        try
        {
            // The whole file is loaded and only the Crosshair section is replaced, so the other
            // pages' settings on disk are kept as they are.
            _settings.Save(_settings.Load() with { Crosshair = _current });
            SaveProblem = null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only file and permission errors are caught here. SaveProblem clears again on the
            // next write that succeeds.
            SaveProblem = Loc.T("Your crosshairs couldn't be written to Combo's Tweaks' settings file just now. They're kept while it's open, and saved again with your next change.");
        }
    }

    private void Start()
    {
        _running = true;
        _hiddenByKey = false;
        Status = null;
        ShowNow();

        // Not while one of the keys is being picked.
        if (!IsCapturingKey)
        {
            RegisterKey();
            if (Current.NudgeKeys) RegisterNudgeKeys();
            RegisterShortcuts();
        }
        OnPropertyChanged(nameof(IsHiddenByKey));
    }

    private void RegisterKey()
    {
        // With no overlay nothing is registered, and any old status is cleared.
        if (_overlay is not null && !_overlay.RegisterKey(KeyName, OnKey))
        {
            Status = Loc.T($"{KeyName} is already used by another program, so it can't hide the crosshair. Pick another key.");
            return;
        }
        // The "hidden" message is kept while the crosshair is hidden with the key.
        if (!_hiddenByKey) Status = null;
    }

    private void Stop()
    {
        _running = false;
        _hiddenByKey = false;
        Status = null;
        NudgeProblem = null;
        _overlay?.Hide();
        _overlay?.UnregisterKey();
        _overlay?.UnregisterNudgeKeys();
        StopShortcuts();
        OnPropertyChanged(nameof(IsHiddenByKey));
    }

    public void OnKey()
    {
        if (!_running || _overlay is null) return;
        // Each press flips between hidden and shown. Showing redraws from the current settings,
        // because changes made while hidden were not drawn.
        _hiddenByKey = !_hiddenByKey;
        if (_hiddenByKey)
        {
            _overlay.Hide();
            Status = Loc.T($"Hidden with {KeyName}: press it again to show it.");
        }
        else
        {
            Status = null;
            ShowNow();
        }
        OnPropertyChanged(nameof(IsHiddenByKey));
    }

    private void ShowNow()
    {
        // Nothing is drawn while the overlay is stopped or hidden with the key. The next ShowNow
        // after that draws the latest settings.
        if (!_running || _hiddenByKey || _overlay is null) return;
        var settings = Current;
        // Aim settings are only sent when aiming is on and at least one button is picked. Hide is
        // sent as an aim with no design.
        var aim = AimOn && settings.AimButtons != CrosshairAimButtons.None
            ? new CrosshairAim(AimSwitches ? AimTile.Design : null, settings.AimButtons)
            : null;
        // A saved screen that isn't connected now falls back to null rather than passing an id the
        // overlay can't find.
        var screenId = Screens.Any(s => s.Id == settings.Screen) ? settings.Screen : null;
        _overlay.Show(new CrosshairShow(ShownDesign) { ScreenId = screenId, OffsetX = settings.OffsetX, OffsetY = settings.OffsetY, Aim = aim, OnlyOverGames = settings.OnlyOverGames,
            HideFromRecordings = settings.HideFromRecordings && CanHideFromRecordings, Scale = settings.ScaleOrOne });
        // This records what was last sent to the overlay.
        _drawn = ShownDesign;
    }

    public void Restore()
    {
        // This starts the overlay only when it is switched on and not already running, so calling
        // it twice does nothing.
        if (IsOn && !_running) Start();
    }

    public void Shutdown()
    {
        // Unlike Stop, this leaves the status texts alone.
        if (!_running) return;
        _running = false;
        _overlay?.Hide();
        _overlay?.UnregisterKey();
        _overlay?.UnregisterNudgeKeys();
        StopShortcuts();
    }

    public override Task OnShownAsync()
    {
        // The badge goes once the page has been opened.
        if (!Current.Seen)
        {
            Save(c => c with { Seen = true });
            OnPropertyChanged(nameof(Badge));
        }
        RefreshScreens();
        return Task.CompletedTask;
    }

    public IDialogPresenter Dialogs { get; init; } = null!;

    /// <summary>A gesture of several changes (a slider drag): the first adds a history entry, the rest count as one, so ctrl+z steps back over the whole drag (#29).</summary>
    public void BeginChange()
    {
        // A nested BeginChange is ignored, so the gesture's first history entry is kept.
        if (_inGesture) return;
        _inGesture = true;
        _gestureRemembered = false;
    }

    /// <summary>Ends a <see cref="BeginChange"/> gesture; an empty one (drag that changed nothing) leaves no entry behind.</summary>
    public void EndChange()
    {
        if (!_inGesture) return;
        _inGesture = false;
        // A drag that ends where it began leaves its one entry equal to the design on screen. That
        // entry is dropped so undo never steps to an identical design.
        if (_gestureRemembered && _undo.Count > 0 && _undo[^1] == Design) _undo.RemoveAt(_undo.Count - 1);
        _gestureRemembered = false;
        HistoryChanged();
    }

    private void RememberForEdit(CrosshairDesign before)
    {
        // Inside a gesture only the first edit records the design from before the drag. Outside
        // one, every edit records its own entry.
        if (_inGesture && _gestureRemembered) return;
        Remember(before);
        // This is only ever true inside a gesture, so a single edit outside one never blocks the
        // next.
        _gestureRemembered = _inGesture;
    }

    private void HistoryChanged()
    {
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
        ResetChangesCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void UndoKey() { if (IsDesignerTab) UndoCommand.Execute(null); }

    [RelayCommand]
    private void RedoKey() { if (IsDesignerTab) RedoCommand.Execute(null); }

    /// <summary>True when the Designer has a design that isn't the one saved (a crosshair reworked but not saved yet, or one from Explore that's never been saved).</summary>
    public bool HasUnsavedChanges => EditingTile is null ? IsEdited : EditingTile.Design != Design;

    /// <summary>
    /// Whether the unsaved-changes hint shows: hidden while the Designer has a message of its own.
    /// </summary>
    public bool ShowUnsavedHint => HasUnsavedChanges && DesignerMessage is null;

    [ObservableProperty]
    public partial string? SaveProblem { get; private set; }

    private string UniqueName(string name, string? exceptId = null)
    {
        // Compared case-insensitively, with the current culture: "That crosshair" and
        // "that crosshair" would be the same name to a player, and the Saved tab would hold two of them.
        var taken = Current.Saved.Where(s => s.Id != exceptId)
            .Select(s => s.Name).ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        if (!taken.Contains(name)) return name;
        // Numbering starts at 2. With "Dot" and "Dot 2" both taken, the result is "Dot 3". The
        // loop ends because the set is finite.
        for (var n = 2; ; n++)
        {
            var candidate = string.Create(CultureInfo.CurrentCulture, $"{name} {n}");
            if (!taken.Contains(candidate)) return candidate;
        }
    }

    /// <remarks>
    /// Straight or diagonal rather than one checkbox each, because all four lines follow whichever of
    /// these is on.
    /// </remarks>
    public bool IsStraight { get => !IsDiagonal; set { if (value) IsDiagonal = false; } }
    public bool IsDiagonal
    {
        get => CrosshairSimple.IsDiagonal(Design);
        set
        {
            // With the lines off there is nothing to turn, so the setting is ignored.
            if (value != IsDiagonal && LinesOn)
                Edit(d => CrosshairSimple.SetDiagonal(d, value));
        }
    }

    public bool LayerCanTurn => SelectedLayer?.CanTurn ?? false;

    /// <summary>One per angle, so the radio button that's checked is the selected layer's own turn.</summary>
    public bool LayerTurn0 { get => LayerTurnStep == 0; set => SetLayerTurn(value, 0); }
    public bool LayerTurn45 { get => LayerTurnStep == 45; set => SetLayerTurn(value, 45); }
    public bool LayerTurn90 { get => LayerTurnStep == 90; set => SetLayerTurn(value, 90); }
    public bool LayerTurn135 { get => LayerTurnStep == 135; set => SetLayerTurn(value, 135); }
}
