/*
 * Handles this page's settings for hotkeys, crosshair size, position and controller buttons. A
 * Start…Capture command records which target is being set (the show/hide key, a numbered shortcut
 * or the step-through key). CaptureKey then checks each press and sends an accepted key to SetKey,
 * SetShortcutKey or SetNextKey. Every change is written through Save as a `with` copy of the
 * current settings, and the properties that depend on it are raised afterwards. Live hotkeys are
 * registered again with the overlay only while it runs, exists and no key capture is open.
 */
using System.Globalization;

using GarteVia.Core.Crosshair;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using GarteVia.Core.Localization;
using GarteVia.Presentation.Services;
using GarteVia.Presentation.Upgrade;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// The crosshair picker and its settings.
/// </summary>
public sealed partial class CrosshairViewModel : PageViewModel, ICrosshairLibrary
{
    /// <summary>
    /// Compares case-insensitively, so a key differing from a Measure FPS shortcut only in letter
    /// case still counts as taken.
    /// </summary>
    private static bool IsMeasureShortcut(string keys) =>
        MeasureShortcuts.All.Any(m => string.Equals(m, keys, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns false only when no capture is open, leaving the press to other handlers. A return of
    /// true means the press was used, whether it was accepted, rejected or still waiting for its
    /// key. A lone Escape with no modifiers cancels the capture.
    /// </summary>
    public bool CaptureKey(uint key, bool ctrl, bool alt, bool shift, bool win)
    {
        if (!IsCapturingKey) return false;
        if (key == VkEscape && !ctrl && !alt && !shift && !win)
        {
            CancelKeyCapture();
            return true;
        }

        // A modifier by itself: keep waiting for the key to go with it.
        if (key is >= 0x10 and <= 0x12 or 0x5B or 0x5C or >= 0xA0 and <= 0xA5) return true;

        // Alt 1, Ctrl 2, Shift 4, Win 8.
        uint mods = (ctrl ? CrosshairHotkey.Control : 0)
                  | (alt ? CrosshairHotkey.Alt : 0)
                  | (shift ? CrosshairHotkey.Shift : 0)
                  | (win ? CrosshairHotkey.Win : 0);
        // The modifier bits and the virtual-key code together form the hotkey whose Text is used
        // for every later comparison and for saving.
        var hotkey = new CrosshairHotkey(mods, key);
        var problem = hotkey.Problem;
        // Runs only when the hotkey has no problem of its own, so its own problem message takes
        // precedence. Returning true here leaves the capture open so the user can press another
        // key.
        if (problem == CrosshairHotkeyProblem.None && IsMeasureShortcut(hotkey.Text))
        {
            KeyProblem = Loc.T($"Measure FPS uses {hotkey.Text} to start and stop. Try another key.");
            return true;
        }
        // Sets the message for every outcome; None sets it to null, and any problem not named
        // above gets the general list of usable keys.
        KeyProblem = problem switch
        {
            CrosshairHotkeyProblem.None => null,
            CrosshairHotkeyProblem.TypingKey => Loc.T($"{hotkey.Text} is used for typing, moving and shortcuts. "
                                                        + $"Hold Ctrl+Shift or Alt+Shift with it "
                                                        + $"(Ctrl+Alt types letters on many keyboards)."),
            CrosshairHotkeyProblem.WindowsKey => Loc.T("Windows keeps the Windows key's shortcuts for itself. "
                                                       + "Try another key."),
            CrosshairHotkeyProblem.Reserved => Loc.T($"Windows keeps {hotkey.Text} for itself. Try another key."),
            _ => Loc.T("That key can't be used. Try F1 to F11, Insert, Home, End, Page Up or "
                       + "Page Down, or a letter with Ctrl+Shift."),
        };
        // A rejected key keeps the capture open, because EndKeyCapture is reached only after a key
        // is accepted.
        if (problem != CrosshairHotkeyProblem.None) return true;

        // Clashes are checked only after the key itself is valid, so a clash message never hides a
        // problem with the key.
        if (KeyClash(hotkey.Text) is { } clash)
        {
            KeyProblem = clash;
            return true;
        }

        KeyProblem = null;
        // ShowHide and any other target fall to the default branch and set the main show/hide key.
        switch (_keyTarget)
        {
            case KeyTarget.Shortcut: SetShortcutKey(_keyShortcut, hotkey.Text); break;
            case KeyTarget.Next: SetNextKey(hotkey.Text); break;
            default: SetKey(hotkey.Text); break;
        }
        EndKeyCapture();
        return true;
    }

    private void SetKey(string keys)
    {
        // Picking the key already in use saves nothing and registers nothing; only KeyButtonText
        // is raised.
        if (keys == KeyName)
        {
            OnPropertyChanged(nameof(KeyButtonText));
            return;
        }

        Save(c => c with { Keys = keys });
        // When SetKey is reached from CaptureKey, IsCapturingKey is still true because
        // EndKeyCapture runs afterwards, so this re-registration is skipped on that path.
        if (_running && _overlay is not null && !IsCapturingKey)
        {
            _overlay.UnregisterKey();
            RegisterKey();
        }
        foreach (var name in (ReadOnlySpan<string>)[nameof(KeyChoice), nameof(KeyName), nameof(KeyButtonText),
                                                    nameof(IsDefaultKey), nameof(KeyNote), nameof(PowerSubtitle)])
        {
            OnPropertyChanged(name);
        }
        ResetKeyCommand.NotifyCanExecuteChanged();
        RefreshHelp();
    }

    // ── SIZE ──────────────────────────────────────────────────────────────

    /// <summary>1, 2 or 3 — whole steps keep every crosshair sharp.</summary>
    public int Scale
    {
        get => Current.ScaleOrOne;
        set
        {
            // Values outside the range are pulled in rather than rejected, so 5 becomes 3 and 0
            // becomes 1.
            var scale = Math.Clamp(value, 1, 3);
            if (scale == Scale) return;
            // Read before saving, because once the scale changes this value could no longer show
            // the earlier state.
            var realSize = IsRealSize;
            Save(c => c with { Scale = scale });
            // ShowNow runs before RealSize, so the real-size step is taken after the new scale is
            // saved and shown.
            ShowNow();
            if (realSize) RealSize();

            foreach (var name in (ReadOnlySpan<string>)[nameof(Scale), nameof(ScaleOne), nameof(ScaleTwo),
                                                        nameof(ScaleThree), nameof(SizeText), nameof(IsRealSize),
                                                        nameof(ScaleNote)])
            {
                OnPropertyChanged(name);
            }
        }
    }

    // Three radio buttons read one value.
    public bool ScaleOne { get => Scale == 1; set => SetScale(value, 1); }
    /// <summary>
    /// The radio buttons for scales 2 and 3 follow the same pattern as ScaleOne.
    /// </summary>
    public bool ScaleTwo { get => Scale == 2; set => SetScale(value, 2); }
    public bool ScaleThree { get => Scale == 3; set => SetScale(value, 3); }

    /// <summary>
    /// A radio button that is being unchecked sends false. This is ignored, so only the checked
    /// button sets the scale.
    /// </summary>
    private void SetScale(bool on, int scale)
    {
        if (on) Scale = scale;
    }

    /// <summary>How big it comes out on this screen.</summary>
    public string ScaleNote
    {
        get
        {
            // The design's size is multiplied by the scale; for example, a 13 × 13 design at scale
            // 2 reads as 26 × 26 px.
            var (w, h) = CrosshairGeometry.Size(ShownDesign);
            var scale = Scale;

            return Loc.T($"{InUseName} is {(w * scale).ToString(CultureInfo.CurrentCulture)} × {(h * scale).ToString(CultureInfo.CurrentCulture)} px on your screen. Bigger sizes suit 1440p and 4K monitors.");
        }
    }

    // ── MOVE IT ───────────────────────────────────────────────────────────

    /// <summary>Sideways.</summary>
    public int OffsetXValue
    {
        get => Current.OffsetX;
        set => MoveTo(value, Current.OffsetY);
    }

    public int OffsetYValue
    {
        get => Current.OffsetY;
        set => MoveTo(Current.OffsetX, value);
    }

    /// <summary>
    /// The allowed range is symmetric around zero, from minus MaxOffset to plus MaxOffset.
    /// </summary>
    public static int MinOffset => -CrosshairSettings.MaxOffset;
    public static int MaxOffset => CrosshairSettings.MaxOffset;

    /// <summary>
    /// Both axes are clamped to ±MaxOffset, so a value just past the edge stops at the edge. If
    /// neither axis changes, nothing is saved and PositionChanged is not raised.
    /// </summary>
    private void MoveTo(int x, int y)
    {
        var max = CrosshairSettings.MaxOffset;
        (x, y) = (Math.Clamp(x, -max, max), Math.Clamp(y, -max, max));

        if (x == Current.OffsetX && y == Current.OffsetY) return;

        Save(c => c with { OffsetX = x, OffsetY = y });
        PositionChanged();
    }

    /// <summary>Alt+Shift+Left/Right/Up/Down.</summary>
    public bool NudgeKeys
    {
        // Turning this on while the overlay is stopped only saves the setting. Turning it off also
        // clears any earlier registration message.
        get => Current.NudgeKeys;
        set
        {
            if (value == NudgeKeys) return;
            Save(c => c with { NudgeKeys = value });
            if (_running && _overlay is not null && !IsCapturingKey)
            {
                if (value) RegisterNudgeKeys();
                else
                {
                    _overlay.UnregisterNudgeKeys();
                    NudgeProblem = null;
                }
            }
            OnPropertyChanged(nameof(NudgeKeys));
        }
    }

    [ObservableProperty] public partial string? NudgeProblem { get; private set; }

    private void RegisterNudgeKeys()
    {
        // The message is set only when an overlay exists and refuses the registration. With no
        // overlay it stays null.
        NudgeProblem = _overlay is not null && !_overlay.RegisterNudgeKeys(OnNudgeKey)
            ? Loc.T("Another program already uses Alt+Shift+arrow keys, so they can't move the crosshair. "
                     + "The buttons below still do.")
            : null;
    }

    /// <summary>
    /// Math.Sign limits each press to one step per axis, so a dx of -3 moves by -1. MoveTo then
    /// keeps the result inside the offset range.
    /// </summary>
    private void OnNudgeKey(int dx, int dy) => OnUi(() =>
    {
        MoveTo(Current.OffsetX + Math.Sign(dx), Current.OffsetY + Math.Sign(dy));
    });

    /// <summary>Needs Windows 10 version 2004 or newer.</summary>
    public bool CanHideFromRecordings => _overlay?.CanLeaveOutOfRecordings ?? true;

    /// <summary>
    /// The wording follows CanHideFromRecordings, which is true when there is no overlay to ask.
    /// </summary>
    public string HideFromRecordingsNote => CanHideFromRecordings
        ? Loc.T("Not shown in OBS, clips or screenshots. You still see it.")
        : Loc.T("Needs Windows 10 version 2004 or newer. On this Windows, recordings show it.");

    /// <summary>
    /// Reads as false while the overlay is stopped, even if the hidden flag is still set.
    /// </summary>
    public bool IsHiddenByKey => _hiddenByKey && _running;

    [RelayCommand]
    private void ShowAgain()
    {
        // Calls OnKey only in that hidden, running state, so the button never acts when the
        // crosshair is already showing.
        if (IsHiddenByKey) OnKey();
    }

    public bool HasShortcuts => ShortcutRows.Count > 0;

    /// <summary>You can add more, up to ten.</summary>
    public bool CanAddShortcut => Current.Shortcuts.Count < CrosshairSettings.MaxShortcuts && !IsAddShortcutLocked;

    /// <summary>A locked plan keeps to one shortcut.</summary>
    public bool IsAddShortcutLocked => Lock.IsLocked && Current.Shortcuts.Count >= 1;

    /// <summary>
    /// The step-through key and pad depend only on the lock, not on how many shortcuts exist.
    /// </summary>
    public bool IsNextLocked => Lock.IsLocked;

    /// <summary>
    /// Stays visible when locked, so pressing it can open the upgrade prompt through AddShortcut.
    /// </summary>
    public bool ShowAddShortcut => CanAddShortcut || IsAddShortcutLocked;

    /// <summary>
    /// The label is "Add a shortcut" when the list is empty and "Add another shortcut" otherwise.
    /// </summary>
    public string AddShortcutText => Current.Shortcuts.Count == 0 ? Loc.T("Add a shortcut")
                                                                  : Loc.T("Add another shortcut");

    public bool IsCapturingShowHidePad => IsCapturingPad && _padTarget == KeyTarget.ShowHide;
    public bool IsCapturingNextKey => IsCapturingKey && _keyTarget == KeyTarget.Next;
    public bool IsCapturingNextPad => IsCapturingPad && _padTarget == KeyTarget.Next;
    [ObservableProperty] public partial string? ShortcutProblem { get; private set; }
    [ObservableProperty] public partial string? PadProblem { get; private set; }

    /// <summary>
    /// Each row keeps its index in Current.Shortcuts, not its position among the rows. If shortcut
    /// 1 points at a missing tile, the rows carry indices 0 and 2, so edits and removals still
    /// reach the right entry.
    /// </summary>
    private void RebuildShortcutRows()
    {
        ShortcutRows.Clear();
        var shortcuts = Current.Shortcuts;
        for (var i = 0; i < shortcuts.Count; i++)
        {
            var tile = Tiles.FirstOrDefault(t => t.Id == shortcuts[i].Crosshair);
            if (tile is null) continue;        // a crosshair that no longer exists

            // Under the lock, only the first shortcut stays editable.
            ShortcutRows.Add(new CrosshairShortcutRow(i, tile, shortcuts[i].Keys, shortcuts[i].Pad,
                                                       isLocked: i > 0 && Lock.IsLocked));
        }
        RefreshKeyTexts();

        foreach (var name in (ReadOnlySpan<string>)[nameof(HasShortcuts), nameof(CanAddShortcut),
                                                    nameof(IsAddShortcutLocked), nameof(IsNextLocked),
                                                    nameof(ShowAddShortcut), nameof(AddShortcutText)])
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>
    /// Registration is skipped while a key capture is open.
    /// </summary>
    private void ShortcutsChanged()
    {
        RebuildShortcutRows();
        if (_running && _overlay is not null && !IsCapturingKey) RegisterShortcuts();
    }

    /// <summary>
    /// Marks the row that is capturing, if any, and raises the button texts that depend on the
    /// capture state.
    /// </summary>
    private void RefreshKeyTexts()
    {
        // The key card owns three targets, but only one of them at a time.
        foreach (var row in ShortcutRows)
        {
            // A row shows as capturing only when the shortcut target is active and the index
            // matches that row.
            row.IsCapturingKey = IsCapturingKey && _keyTarget == KeyTarget.Shortcut && _keyShortcut == row.Index;
            row.IsCapturingPad = IsCapturingPad && _padTarget == KeyTarget.Shortcut && _padShortcut == row.Index;
        }
        foreach (var name in (ReadOnlySpan<string>)[nameof(KeyButtonText), nameof(NextKeyText), nameof(NextPadText),
                                                    nameof(PadButtonText), nameof(HasPad), nameof(HasNext),
                                                    nameof(IsCapturingShowHidePad), nameof(IsCapturingNextKey),
                                                    nameof(IsCapturingNextPad)])
        {
            OnPropertyChanged(name);
        }
    }

    [ObservableProperty] public partial bool IsShortcutPickerOpen { get; set; }

    /// <summary>The crosshairs a shortcut can switch to.</summary>
    public IEnumerable<CrosshairTileViewModel> ShortcutChoices =>
        Tiles.Where(t => !t.IsLocked);

    /// <summary>
    /// Under the lock, this opens the upgrade prompt instead of the picker. Otherwise each press
    /// opens or closes the picker.
    /// </summary>
    [RelayCommand]
    private void AddShortcut()
    {
        if (IsAddShortcutLocked)
        {
            Lock.ShowUpgradeCommand.Execute(null);
            return;
        }

        if (CanAddShortcut)
        {
            IsShortcutPickerOpen = !IsShortcutPickerOpen;
            OnPropertyChanged(nameof(ShortcutChoices));
        }
    }

    [RelayCommand]
    private void PickShortcutCrosshair(CrosshairTileViewModel tile)
    {
        // The picker closes even when the pick is then refused.
        IsShortcutPickerOpen = false;
        if (tile is null || tile.IsLocked || !CanAddShortcut) return;

        // The count before saving is the index the new shortcut will have.
        var index = Current.Shortcuts.Count;
        // The new shortcut starts with no keys and no pad; key capture begins on it straight away.
        Save(c => c with { Shortcuts = [.. c.Shortcuts, new CrosshairShortcut(tile.Id, null, null)] });
        ShortcutsChanged();
        BeginKeyCapture(KeyTarget.Shortcut, index);
    }

    [RelayCommand]
    private void RemoveShortcut(CrosshairShortcutRow row)
    {
        // An index past the end of the list is ignored.
        if (row is null || row.Index >= Current.Shortcuts.Count) return;

        // Both captures are cancelled before removing, because removal shifts the indices of later
        // shortcuts and a capture open on them would then point at the wrong one.
        CancelKeyCapture();
        CancelPadCapture();
        // Each remaining shortcut also passes through ShortcutWithoutKeys, so any blank key string
        // becomes null.
        Save(c => c with
        {
            Shortcuts = c.Shortcuts
                         .Where((_, i) => i != row.Index)
                         .Select(ShortcutWithoutKeys)
                         .ToArray(),
        });
        ShortcutsChanged();
    }

    /// <summary>A shortcut whose keys are blank keeps none, as a shortcut not given keys yet does.</summary>
    private static CrosshairShortcut ShortcutWithoutKeys(CrosshairShortcut shortcut) =>
        string.IsNullOrEmpty(shortcut.Keys) ? shortcut with { Keys = null } : shortcut;

    /// <summary>Puts shortcuts back at their old places, up to ten.</summary>
    private static IReadOnlyList<CrosshairShortcut> WithShortcutsBack(
        IReadOnlyList<CrosshairShortcut> now,
        IReadOnlyList<(int Index, CrosshairShortcut Shortcut)> back)
    {
        // Indices are applied in ascending order, so each insert lands where later ones expect it.
        // For example, now [A, C] with back [(1, B)] gives [A, B, C]. Indices are clamped into
        // range, and inserting stops once MaxShortcuts is reached.
        var restored = now.ToList();
        foreach (var (index, shortcut) in back.OrderBy(b => b.Index))
            if (restored.Count < CrosshairSettings.MaxShortcuts)
                restored.Insert(Math.Clamp(index, 0, restored.Count), shortcut);
        return restored;
    }

    [RelayCommand]
    private void StartShortcutKeyCapture(CrosshairShortcutRow row)
    {
        // Locked rows are ignored.
        if (row is not null && !row.IsLocked) BeginKeyCapture(KeyTarget.Shortcut, row.Index);
    }

    [RelayCommand]
    private void StartNextKeyCapture()
    {
        if (IsNextLocked)
        {
            Lock.ShowUpgradeCommand.Execute(null);
            return;
        }
        // -1 means that no shortcut index applies to this target.
        BeginKeyCapture(KeyTarget.Next, -1);
    }

    /// <summary>The step-through key, "Not set" until you give it one.</summary>
    public string NextKeyText => IsCapturingKey && _keyTarget == KeyTarget.Next
        ? Loc.T("Press a key…")
        : string.IsNullOrEmpty(Current.NextKeys) ? Loc.T("Not set") : Current.NextKeys;

    public string NextPadText => IsCapturingPad && _padTarget == KeyTarget.Next
        ? Loc.T("Hold the buttons…")
        : string.IsNullOrEmpty(Current.NextPad) ? Loc.T("Not set") : Current.NextPad;

    /// <summary>
    /// True when either a step-through key or a step-through pad combination is set.
    /// </summary>
    public bool HasNext => !string.IsNullOrEmpty(Current.NextKeys) || !string.IsNullOrEmpty(Current.NextPad);

    [RelayCommand]
    private void ClearNext()
    {
        CancelKeyCapture();
        CancelPadCapture();
        // Both are cleared to empty strings, which NextKeyText and NextPadText show as "Not set".
        Save(c => c with { NextKeys = "", NextPad = "" });
        ShortcutsChanged();
    }

    private void SetShortcutKey(int index, string keys)
    {
        // An index outside the current list is ignored; this can happen if the list changed after
        // the capture began.
        if (index < 0 || index >= Current.Shortcuts.Count) return;

        Save(c => c with
        {
            Shortcuts = c.Shortcuts
                         .Select((s, i) => i == index ? s with { Keys = keys } : s)
                         .ToArray(),
        });
        RebuildShortcutRows();
    }

    private void SetNextKey(string keys)
    {
        Save(c => c with { NextKeys = keys });
        RebuildShortcutRows();
    }

    /// <summary>Two things must not fight for one key.</summary>
    private string? KeyClash(string keys)
    {
        bool Same(string? other) => string.Equals(keys, other, StringComparison.OrdinalIgnoreCase);

        if (_keyTarget != KeyTarget.ShowHide && Same(KeyName))
            return Loc.T($"{keys} already shows and hides the crosshair. Try another key.");

        var shortcuts = Current.Shortcuts;
        for (var i = 0; i < shortcuts.Count; i++)
        {
            if (_keyTarget == KeyTarget.Shortcut && i == _keyShortcut) continue;   // it's the one being set
            if (Same(shortcuts[i].Keys))
            {
                // Falls back to the stored crosshair id when no tile with that id exists.
                var name = Tiles.FirstOrDefault(t => t.Id == shortcuts[i].Crosshair)?.Name ?? shortcuts[i].Crosshair;
                return Loc.T($"{keys} already switches to {name}. Try another key.");
            }
        }

        if (_keyTarget != KeyTarget.Next && Same(Current.NextKeys))
            return Loc.T($"{keys} already steps through your favourites. Try another key.");

        // The arrow combinations count as taken only while NudgeKeys is on.
        return Current.NudgeKeys && new[] { "Alt+Shift+Left", "Alt+Shift+Up", "Alt+Shift+Right", "Alt+Shift+Down" }
            .Any(Same)
            ? Loc.T($"{keys} moves the crosshair (Move it with keys). Try another key.")
            : null;
    }

    // ── CONTROLLER ────────────────────────────────────────────────────────

    /// <summary>True while the next press sets it. Cleared on the first.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PadButtonText))]
    public partial bool IsCapturingPad { get; private set; }

    /// <summary>
    /// Shows the capture prompt only for the show/hide target. Otherwise it shows the saved
    /// combination, or "Controller" when none is set.
    /// </summary>
    public string PadButtonText => IsCapturingPad && _padTarget == KeyTarget.ShowHide
        ? Loc.T("Hold the buttons…")
        : string.IsNullOrEmpty(Current.Pad) ? Loc.T("Controller") : Current.Pad;

    public bool HasPad => !string.IsNullOrEmpty(Current.Pad);

    [RelayCommand]
    private void StartPadCapture()
    {
        // -1 means that no shortcut index applies to the show/hide target.
        BeginPadCapture(KeyTarget.ShowHide, -1);
    }

    [RelayCommand]
    private void StartShortcutPadCapture(CrosshairShortcutRow row)
    {
        // Locked rows are ignored.
        if (row is not null && !row.IsLocked) BeginPadCapture(KeyTarget.Shortcut, row.Index);
    }

    [RelayCommand]
    private void StartNextPadCapture()
    {
        if (IsNextLocked)
        {
            Lock.ShowUpgradeCommand.Execute(null);
            return;
        }
        BeginPadCapture(KeyTarget.Next, -1);
    }

    [RelayCommand]
    private void ClearPad()
    {
        // Cancels any open pad capture before clearing, then registers the shortcuts again.
        CancelPadCapture();
        Save(c => c with { Pad = "" });
        ShortcutsChanged();
    }

    /// <summary>
    /// Pressing the same capture button a second time cancels that capture. Any other press first
    /// cancels both key and pad capture, so only one capture is open at a time.
    /// </summary>
    private void BeginPadCapture(KeyTarget target, int shortcut)
    {
        if (IsCapturingPad && _padTarget == target && _padShortcut == shortcut)
        {
            CancelPadCapture();
            return;
        }

        CancelKeyCapture();
        CancelPadCapture();
        PadProblem = null;
        // Without an overlay, the method stops after clearing the problem and no capture state is
        // set.
        if (_overlay is null) return;

        (_padTarget, _padShortcut) = (target, shortcut);
        IsCapturingPad = true;
        RefreshKeyTexts();
        // Calls WatchPad with an empty list of combinations before the capture starts.
        _overlay.WatchPad(Array.Empty<CrosshairPadCombo>());
        // Each capture gets a new number that travels with its callback into PadPicked, so a
        // result can be matched to the capture that asked for it.
        var capture = ++_padCapture;
        _overlay.CapturePad(buttons => OnUi(() => PadPicked(capture, buttons)));
    }
}
