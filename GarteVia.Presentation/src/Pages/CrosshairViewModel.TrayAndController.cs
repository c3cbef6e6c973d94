using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarteVia.Core.Crosshair;
using GarteVia.Core.Localization;
using GarteVia.Presentation.Services;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// The Crosshair page: choose a crosshair and keep the overlay running on the screen, with keyboard and
/// controller shortcuts to show, hide and switch it, and a tray menu while the window is closed.
/// </summary>
public sealed partial class CrosshairViewModel : PageViewModel, ICrosshairLibrary
{
    partial void OnDesignerMessageChanged(string value) => OnPropertyChanged(nameof(ShowUnsavedHint));

    partial void OnSelectedLayerIndexChanged(int value) => LayersChanged();

    partial void OnSearchTextChanged(string value) => RefreshLibraryView();

    public bool KeepRunning
    {
        get => Current.KeepRunning;
        set
        {
            // Saving only on a real change avoids a write and change notices when the same value
            // is set again.
            if (value != Current.KeepRunning)
            {
                Save(c => c with { KeepRunning = value });
                OnPropertyChanged();
                OnPropertyChanged(nameof(Note));
            }
        }
    }

    [ObservableProperty]
    private SettingsViewModel? startupSettings;

    /// <summary>Whether the crosshair will outlive the app rather than go out with it.</summary>
    public bool KeepsRunningAfterClose => _running && Current.KeepRunning;

    /// <summary>The tray tooltip: names the crosshair in use.</summary>
    public string TrayTitle => Loc.T($"Combo Crosshair: {InUseName}");

    /// <summary>
    /// The tray menu: show or hide, then the crosshairs (favourites first, then your own, then the
    /// ready-made ones), and the positions when there is more than one.
    /// </summary>
    public IReadOnlyList<CrosshairTrayItem> TrayMenu()
    {
        var (_, inUse) = Shown(Current);
        var usable = Tiles.Where(t => !t.IsLocked).ToList();
        // Favourite ids whose tile is locked or gone give null from Find and are dropped by
        // OfType, keeping the user's order for the rest.
        var favourites = Current.Favourites.Select(id => usable.Find(t => t.Id == id))
            .OfType<CrosshairTileViewModel>()
            .ToList();

        var crosshairs = new List<CrosshairTrayItem>();
        void Section(string heading, IEnumerable<CrosshairTileViewModel> tiles)
        {
            var items = tiles.Select(t =>
            {
                return new CrosshairTrayItem(t.Name, t.Id == inUse, true, () => UseTile(t, true, true), null);
            }).ToList();
            // An empty section is left out entirely rather than shown as a heading with nothing
            // under it.
            if (items.Count > 0)
            {
                crosshairs.Add(new CrosshairTrayItem(heading, false, false, null, items));
            }
        }
        Section(Loc.T("Favourites"), favourites);
        Section(Loc.T("My crosshairs"), Saved.Where(t => !t.IsLocked));
        Section(Loc.T("Ready-made"), Presets.Where(t => !t.IsLocked));

        // Ticked while the crosshair shows; it can only be shown or switched while it runs.
        var menu = new List<CrosshairTrayItem>
        {
            new(TrayTitle, false, false, null, null),
            new(Loc.T($"Show the crosshair ({KeyName})"), !_hiddenByKey, _running, OnKey, null),
            new(Loc.T("Crosshairs"), false, _running, null, crosshairs),
        };
        // A single position needs no submenu; the chip already selected is disabled so it cannot
        // be picked again.
        if (PositionChips.Count > 1)
        {
            menu.Add(new CrosshairTrayItem(Loc.T("Positions"), false, _running, null,
                [.. PositionChips.Select(c => new CrosshairTrayItem(c.Name, c.IsCurrent,
                    _running && !c.IsCurrent, () => UsePosition(c), null))]));
        }
        return menu;
    }

    /// <summary>
    /// The tray balloon: the crosshair outlives the window, so say where it went and how to hide it.
    /// </summary>
    public static string TrayNoticeTitle => Loc.T("Your crosshair is still on");
    public string TrayNotice => Loc.T($"It runs from this icon while Combo's Tweaks is closed. Press {KeyName} to hide it, or right-click the icon to switch crosshairs or quit.");

    // Called when a controller capture ends with the buttons that were held. The capture belongs to
    // whichever action it was opened from: show and hide, Next favourite, or one shortcut.
    private void PadPicked(int capture, PadButtons buttons)
    {
        // A capture is answered only while it is the current one; a stale number means it was
        // cancelled or replaced, and applying it would overwrite the combo chosen since.
        if (capture != _padCapture || !IsCapturingPad)
        {
            return; // too late: this capture was cancelled or replaced
        }

        // Target and shortcut are read before EndPadCapture, which resets them to ShowHide and -1;
        // reading them afterwards would always save the combo as show and hide.
        var target = _padTarget;
        var shortcut = _padShortcut;
        EndPadCapture();

        if (buttons == PadButtons.None)
        {
            PadProblem = Loc.T("No controller buttons were pressed. Connect a controller, click the field and hold two buttons together.");
            return;
        }

        var text = CrosshairPad.Text(buttons);
        if (!CrosshairPad.IsUsable(buttons))
        {
            // Say what is wrong: the wrong number of buttons, or too few to be a deliberate combo.
            PadProblem = CrosshairPad.Count(buttons) >= 2
                ? Loc.T($"Use two or three buttons. You held {text}.")
                : Loc.T($"Hold two or three buttons together, such as View + D-pad up, so a press in a game doesn't do it by accident. You held {text}.");
            return;
        }

        var clash = PadClash(buttons, target, shortcut);
        if (clash is not null)
        {
            PadProblem = clash;
            return;
        }

        PadProblem = null;
        switch (target)
        {
            // The index is checked again because the shortcut list may have shrunk while the
            // capture was open; an index out of range saves nothing but still refreshes the
            // shortcuts.
            case KeyTarget.Shortcut when shortcut >= 0 && shortcut < Current.Shortcuts.Count:
                Save(s => s.WithShortcutPad(shortcut, text));
                break;
            case KeyTarget.Next:
                Save(s => s.WithNextPad(text));
                break;
            case KeyTarget.ShowHide:
                Save(s => s with { Pad = text });
                break;
        }

        ShortcutsChanged();
    }

    /// <summary>Back out of choosing a controller combo.</summary>
    [RelayCommand]
    private void CancelPadCapture()
    {
        if (IsCapturingPad)
        {
            // Bumping the counter makes PadPicked drop a result that carries the old capture
            // number, even if the overlay still reports it after the cancel.
            _padCapture++; // a capture already on its way back is ignored
            _overlay?.CancelPadCapture();
            EndPadCapture();
        }
    }

    private void EndPadCapture()
    {
        IsCapturingPad = false;
        _padTarget = KeyTarget.ShowHide;
        _padShortcut = -1;
        RefreshKeyTexts();
        if (_running && _overlay is not null)
        {
            WatchPad(); // the combos were put aside while you chose
        }
    }

    /// <summary>
    /// Two actions must never share a combo: say which action already has it, so the player picks again.
    /// </summary>
    private string? PadClash(PadButtons buttons, KeyTarget target, int shortcut)
    {
        bool Same(string? pad) => CrosshairPad.Parse(pad) == buttons;

        var text = CrosshairPad.Text(buttons);

        // Show and hide is compared only when it is not the action being set, so picking its
        // present combo again is allowed; the same rule applies to Next favourite below.
        if (target != KeyTarget.ShowHide && Same(Current.Pad))
        {
            return Loc.T($"{text} is too close to {Current.Pad}, which shows and hides the crosshair. Try other buttons.");
        }

        var all = Current.Shortcuts;
        for (var i = 0; i < all.Count; i++)
        {
            // The shortcut being rebound is skipped so that holding its own current combo again is
            // not refused as a clash with itself.
            if (target == KeyTarget.Shortcut && i == shortcut)
            {
                continue;
            }
            if (!Same(all[i].Pad))
            {
                continue;
            }

            var name = Tiles.FirstOrDefault(t => t.Id == all[i].Crosshair)?.Name ?? all[i].Crosshair;
            return Loc.T($"{text} is too close to {all[i].Pad}, which switches to {name}. Try other buttons.");
        }

        // Nor the combo that steps through the favourites.
        if (target != KeyTarget.Next && Same(Current.NextPad))
        {
            return Loc.T($"{text} is too close to {Current.NextPad}, which steps through your favourites. Try other buttons.");
        }
        return null;
    }

    // Register every shortcut's keys with the overlay (only the first shortcut while locked), then hand it
    // the controller combos. Keys another program already holds are listed so the player can pick others.
    private void RegisterShortcuts()
    {
        if (_overlay is null)
        {
            return;
        }

        // All keys are taken back first so a shortcut that was removed or changed does not keep
        // its old registration.
        _overlay.UnregisterShortcutKeys();
        var taken = new List<string>();
        var shortcuts = Current.Shortcuts;
        // While locked only shortcut 0 is registered; the condition ends the loop after the first
        // pass instead of skipping entries, and WatchPad applies the same limit to controller
        // combos.
        for (var i = 0; i < shortcuts.Count && (i == 0 || !Lock.IsLocked); i++)
        {
            var id = shortcuts[i].Crosshair;
            var keys = shortcuts[i].Keys;

            if (keys is null || !Tiles.Any(t => t.Id == id))
            {
                continue; // no keys, or its crosshair is gone
            }

            if (!_overlay.RegisterShortcutKey(i, keys, () => OnUi(() => UseShortcut(id))))
            {
                taken.Add(keys);
            }
        }

        // Next favourite's keys take slot 10, after the shortcuts'.
        if (!Lock.IsLocked)
        {
            var nextKeys = Current.NextKeys;
            // Missing keys and keys already taken both reach this branch; only the taken case is
            // reported, since missing keys are not a problem.
            if (string.IsNullOrEmpty(nextKeys) || !_overlay.RegisterShortcutKey(10, nextKeys, () => OnUi(NextFavourite)))
            {
                if (!string.IsNullOrEmpty(nextKeys))
                {
                    taken.Add(nextKeys);
                }
            }
        }

        // Every key that failed is listed in a single message, and the message clears once all
        // registrations succeed.
        ShortcutProblem = taken.Count > 0
            ? Loc.T($"Another program already uses {string.Join(", ", taken)}, so it can't switch the crosshair. Pick another key.")
            : null;
        // Controller combos are handed over again each time keys are registered, so they follow
        // the same lock and crosshair rules.
        WatchPad();
    }

    // Hand the overlay every controller combo: show and hide, each shortcut's, and Next favourite's.
    private void WatchPad()
    {
        // Combos are held back while a capture is open so that holding buttons to choose one does
        // not also set off an existing action; EndPadCapture calls this again.
        if (_overlay is null || IsCapturingPad)
        {
            return; // while capturing, the combos wait until the capture ends
        }

        var combos = new List<CrosshairPadCombo>();

        if (CrosshairPad.Parse(Current.Pad) is { } show)
        {
            combos.Add(new CrosshairPadCombo(show, () => OnUi(OnKey)));
        }

        var shortcuts = Current.Shortcuts;
        for (var i = 0; i < shortcuts.Count && (i == 0 || !Lock.IsLocked); i++)
        {
            var id = shortcuts[i].Crosshair;
            if (CrosshairPad.Parse(shortcuts[i].Pad) is not { } buttons ||
                !Tiles.Any(t => t.Id == id))
            {
                continue;
            }
            combos.Add(new CrosshairPadCombo(buttons, () => OnUi(() => UseShortcut(id))));
        }

        if (!Lock.IsLocked && CrosshairPad.Parse(Current.NextPad) is { } next)
        {
            combos.Add(new CrosshairPadCombo(next, () => OnUi(NextFavourite)));
        }

        _overlay.WatchPad(combos);
    }

    // Take every key and controller combo back from the overlay.
    private void StopShortcuts()
    {
        _overlay?.UnregisterShortcutKeys();
        // An empty list hands the overlay no combos, so no controller press acts while stopped.
        _overlay?.WatchPad([]);
        ShortcutProblem = null;
    }

    /// <summary>Pressed a shortcut: show that crosshair, exactly as when its tile is clicked.</summary>
    public void UseShortcut(string id)
    {
        // Nothing happens while the overlay is not running or when the crosshair is locked or
        // gone, so a stale shortcut id is ignored without a message.
        if (!_running || Tiles.FirstOrDefault(t => t.Id == id && !t.IsLocked) is not { } tile)
        {
            return;
        }

        // Unsaved changes in the Designer come first.
        if (HasUnsavedChanges && tile.Id != EditingTile?.Id)
        {
            Status = Loc.T($"Save or undo your changes in the Designer first: then your shortcut switches to {tile.Name}.");
            return;
        }

        // A shortcut brings back a crosshair the key hid.
        if (_hiddenByKey)
        {
            _hiddenByKey = false;
            Status = null;
            OnPropertyChanged(nameof(IsHiddenByKey));
        }

        // Another crosshair or design: use its tile as if it were clicked. The same one only needs showing.
        if (Current.Selected != tile.Id || Design != tile.Design)
        {
            UseTile(tile, true, true);
        }
        else
        {
            ShowNow();
        }
    }

    /// <summary>
    /// Next favourite: step through the crosshairs you starred, starting after the one in use.
    /// </summary>
    public void NextFavourite()
    {
        if (!_running || Lock.IsLocked)
        {
            return;
        }

        // Only the ones that can be shown: a locked favourite is skipped.
        var favourites = Current.Favourites.Select(id => Tiles.FirstOrDefault(t => t.Id == id && !t.IsLocked))
            .OfType<CrosshairTileViewModel>()
            .ToList();
        if (favourites.Count == 0)
        {
            Status = Loc.T("Star some crosshairs first: Next favourite steps through them.");
            return;
        }

        var i = favourites.FindIndex(t => t.Id == Current.Selected);
        // FindIndex gives -1 when the crosshair in use is not a usable favourite, so (i + 1) wraps
        // to 0 and the first favourite is used. With three favourites and the second in use, i is
        // 1 and the third is picked; from the third, (2 + 1) % 3 takes it back to the first.
        UseShortcut(favourites[(i + 1) % favourites.Count].Id);
    }
}
