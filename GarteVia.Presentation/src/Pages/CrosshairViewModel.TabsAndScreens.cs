using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarteVia.Core.Crosshair;
using GarteVia.Core.Licensing;
using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Services;
using GarteVia.Presentation.Upgrade;

namespace GarteVia.Presentation.Pages;

public sealed partial class CrosshairViewModel : PageViewModel, ICrosshairLibrary
{
    /// <summary>"N free · M with Plus" — countable, not hard-coded.</summary>
    public string PresetsNote
    {
        get
        {
            // The free count is the number of presets that do not need Plus. Everything else
            // counts as paid, so the two numbers always sum to the full preset list.
            int free = CrosshairPresets.All.Count(p => !p.NeedsPlus);
            return Loc.T($"{free} free · {CrosshairPresets.All.Count - free} with {Loc.T(TweakTiers.Display(Plans.TierOf(PlanFeature.Crosshair)))}");
        }
    }

    /// <summary>Whether the player has saved a crosshair of their own.</summary>
    public bool HasSaved => Saved.Count > 0;

    /// <summary>Refreshes the library and the profiles' "edited" state, unless a batch of changes is still running.</summary>
    private void RefreshMine()
    {
        // During a batch this does nothing, so the library is refreshed once after the batch
        // rather than once per change.
        if (_batching) return;
        RefreshLibraryView();
        // The profile counts as edited when the design on screen differs from _drawn.
        ProfilesChanged(ShownDesign != _drawn);
    }

    /// <summary>
    /// How many crosshairs the player has made. Counting rather than describing lets the same
    /// string serve every UI language.
    /// </summary>
    public string SavedCount => MyTiles.OfType<CrosshairTileViewModel>().Count().ToString(CultureInfo.CurrentCulture);

    private CrosshairSettings Current => _current;

    public bool IsAimLocked => Lock.IsLocked;

    /// <summary>The design on screen.</summary>
    public CrosshairDesign Design => Shown(Current).Design;

    /// <summary>The design and the selected crosshair to show — the classic one while a Plus preset is locked.</summary>
    private (CrosshairDesign Design, string? Selected) Shown(CrosshairSettings c) =>
        Lock.IsLocked && CrosshairPresets.Find(c.Selected) is { NeedsPlus: true }
            ? (CrosshairPresets.Classic.Design, CrosshairPresets.Classic.Id)
            : (c.Design.Clamped(), c.Selected);

    /// <summary>The ready-made crosshairs, then the player's own.</summary>
    private IEnumerable<CrosshairTileViewModel> Tiles => Presets.Concat(Saved);

    /// <summary>Which crosshairs the library is showing. MVVM, never a code-behind group.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCrosshairsTab), nameof(IsDesignerTab),
        nameof(IsKeysTab), nameof(IsSettingsTab), nameof(TabHint), nameof(HasGameBanner))]
    public partial CrosshairTab Tab { get; set; }
    public bool IsCrosshairsTab { get => Tab == CrosshairTab.Crosshairs; set => SetTab(value, CrosshairTab.Crosshairs); }
    public bool IsDesignerTab { get => Tab == CrosshairTab.Designer; set => SetTab(value, CrosshairTab.Designer); }
    public bool IsKeysTab { get => Tab == CrosshairTab.Keys; set => SetTab(value, CrosshairTab.Keys); }
    public bool IsSettingsTab { get => Tab == CrosshairTab.Settings; set => SetTab(value, CrosshairTab.Settings); }

    /// <summary>Opens one of this page's tabs by its name.</summary>
    public override bool SelectTab(string key)
    {
        // The name is matched case-insensitively against the enum. An unknown name leaves the tab
        // as it is and returns false.
        if (!Enum.TryParse(key, ignoreCase: true, out CrosshairTab tab)) return false;
        Tab = tab;
        return true;
    }

    /// <summary>The Designer button at the top of the library, whichever tab the player came from.</summary>
    [RelayCommand]
    private void ShowDesigner() => Tab = CrosshairTab.Designer;

    /// <summary>
    /// A radio button reports false when another tab is picked, and that false must not switch the
    /// tab back. Only true acts.
    /// </summary>
    private void SetTab(bool on, CrosshairTab tab) { if (on) Tab = tab; }

    /// <summary>
    /// What each tab tells the player before they touch anything. The designer says what it is
    /// editing when a game's own crosshair is in use.
    /// </summary>
    public string? TabHint => Tab switch
    {
        CrosshairTab.Crosshairs => Loc.T("Click a crosshair to use it. It changes in the game straight away."),
        CrosshairTab.Designer => IsProfileInUse
            ? Loc.T($"{ActiveGameName} is showing its own crosshair. Changing this one shows it in {ActiveGameName} instead, and it stays your default.")
            : Loc.T("Changes show in the game straight away."),
        _ => null,
    };

    /// <summary>Whether there is an overlay to drive.</summary>
    public bool CanShow => _overlay != null;

    /// <summary>Turns the crosshair on and off.</summary>
    public bool IsOn
    {
        // IsOn reads false whenever there is no overlay, even if the saved setting says on.
        get => Current.On && CanShow;
        set
        {
            // Without an overlay the switch cannot change. Setting the value IsOn already reports
            // returns early, so Start and Stop never run twice.
            if (_overlay == null || value == IsOn) return;
            // The setting is saved before the overlay starts, so Start reads On = true.
            Save(c => c with { On = value });
            if (value) Start(); else Stop();
            OnPropertyChanged(nameof(IsOn));
            OnPropertyChanged(nameof(PowerTitle));
            OnPropertyChanged(nameof(PowerSubtitle));
            RefreshHelp();
        }
    }
    
    public string PowerTitle => Loc.T(IsOn ? "Crosshair is on" : "Crosshair is off");
    
    public string PowerSubtitle => IsOn
        ? Loc.T($"Press {KeyName} in a game to hide it")
        : Loc.T("Turn it on before you play");

    /// <summary>The message under the preview.</summary>
    [ObservableProperty]
    public partial string? Status { get; private set; }

    /// <summary>The crosshair the game is showing, said in words.</summary>
    public string InUseName => IsProfileInUse
        ? ProfileTile.Name
        : Tiles.FirstOrDefault(t => t.Id == Shown(Current).Selected)?.Name ?? EditingTile?.Name ?? Loc.T("Your crosshair");

    /// <summary>Nobody's crosshair — an edit in progress, an edited profile, or an imported one.</summary>
    public bool IsEdited => Shown(Current).Selected == null;

    public string InUseKind => IsProfileInUse
        ? Loc.T($"For {ActiveGameName}")
        : IsEdited ? Loc.T("Edited, not saved")
        : Tiles.FirstOrDefault(t => t.Id == Shown(Current).Selected) is { IsOwn: true }
            ? Loc.T("Yours")
            : Loc.T("Ready-made");

    /// <summary>The free keys, as a combo box.</summary>
    public IReadOnlyList<string> KeyChoices => CrosshairKeys.All;

    /// <summary>The key that hides and shows the crosshair.</summary>
    public string KeyName => CrosshairHotkey.From(Current.Keys).Text;
    
    public string KeyChoice
    {
        get => KeyName;
        set
        {
            // A key that fails to parse, matches the current key, or is the measure shortcut is
            // ignored. In each case the combo box falls back to the current key.
            if (CrosshairHotkey.Parse(value) is not { } key || key.Text == KeyName || IsMeasureShortcut(key.Text)) return;
            SetKey(key.Text);
        }
    }

    /// <summary>What that key does: the crosshair stays on, and only this key shows and hides it.</summary>
    public string KeyNote => Loc.T($"While the crosshair is on, press {KeyName} in a game to hide or show it. Other programs don't get {KeyName} while it's on.");

    /// <summary>The monitors the crosshair can sit on — filled by <see cref="ReadScreens"/> and keyed by <see cref="CrosshairScreenChoice.Id"/>.</summary>
    public IReadOnlyList<CrosshairScreenChoice> Screens { get; private set; } = [];

    /// <summary>The monitor it sits on — the first listed one when the saved choice is none of these.</summary>
    public CrosshairScreenChoice? SelectedScreen
    {
        // A saved Screen that matches no current monitor is kept as is rather than overwritten. It
        // is only replaced when the player picks a monitor.
        get => Screens.FirstOrDefault(s => s.Id is { } id && id == Current.Screen) ?? Screens.FirstOrDefault();
        set
        {
            // Picking the monitor already in use does nothing, including when the fallback first
            // monitor is picked while the saved Id is stale.
            if (value == null || value == SelectedScreen) return;
            Save(c => c with { Screen = value.Id });
            // Changing the monitor takes effect immediately, without waiting for the crosshair to
            // be toggled.
            ShowNow();                                                // moved straight away
            OnPropertyChanged(nameof(SelectedScreen));
            RefreshMonitorSelection();
            RefreshHelp();
        }
    }

    /// <summary>Whether there is a monitor to offer — the read can find none.</summary>
    public bool HasScreens => Screens.Count > 0;

    /// <summary>Every monitor, main first, each named by number and size. The raw values are kept so the pictures can be laid out from them without a second screen read.</summary>
    private IReadOnlyList<CrosshairScreenChoice> ReadScreens()
    {
        // The overlay's order is replaced with main-first ordering. Monitor numbering and index
        // pairing in LayOutMonitors both depend on this order.
        _rawScreens = (_overlay?.Screens() ?? []).OrderByDescending(s => s.IsMain).ToList();
        // Numbering starts at 1 so the first non-main monitor is called "Monitor 2", with the main
        // monitor taken as number one. The main monitor is sorted first, so it never consumes a
        // number.
        int others = 1;
        return [.. _rawScreens.Select(s =>
        {
            string size = string.Create(CultureInfo.InvariantCulture, $"{s.Width}×{s.Height}");
            return s.IsMain
                ? new CrosshairScreenChoice(s.Id, Loc.T($"Main monitor · {size}"))
                : new CrosshairScreenChoice(s.Id, Loc.T($"Monitor {++others} · {size}"));
        })];
    }

    /// <summary>Whether the monitor pictures are showing.</summary>
    [ObservableProperty]
    public partial bool IsMonitorPickerOpen { get; set; }

    /// <summary>Each monitor as a picture whose shape and place are its own.</summary>
    public IReadOnlyList<CrosshairMonitorViewModel> Monitors { get; private set; } = [];

    /// <summary>The width of the strip the pictures sit in.</summary>
    public double MonitorsWidth { get; private set; }

    /// <summary>The height of the strip the pictures sit in.</summary>
    public double MonitorsHeight { get; private set; }

    /// <summary>Lays the monitors out as pictures: the whole desktop is bounded, every monitor is scaled by the same factor, and each is placed relative to that bound.</summary>
    private IReadOnlyList<CrosshairMonitorViewModel> LayOutMonitors()
    {
        if (_rawScreens.Count == 0) { MonitorsWidth = MonitorsHeight = 0; return []; }
        // Left and top can be negative when a monitor sits left of or above the main one. Every
        // position is shifted by them, so the pictures start at zero.
        int left = _rawScreens.Min(s => s.X), top = _rawScreens.Min(s => s.Y);
        int width = _rawScreens.Max(s => s.X + s.Width) - left;
        int height = _rawScreens.Max(s => s.Y + s.Height) - top;
        // One factor for both axes keeps the aspect ratio, and the tighter axis decides it. For
        // example, two 1920×1080 monitors side by side are 3840×1080, so min(0.125, 0.1667) gives
        // 0.125 and a 480×135 strip.
        double scale = Math.Min(480d / width, 180d / height);
        MonitorsWidth = Math.Round(width * scale);
        MonitorsHeight = Math.Round(height * scale);
        // This restarts at 1 and uses the same IsMain ordering as ReadScreens, so every picture's
        // name matches the label of its list entry.
        int others = 1;
        List<CrosshairMonitorViewModel> laid = _rawScreens.Select((s, i) =>
        {
            string name = s.IsMain ? Loc.T("Main monitor") : Loc.T($"Monitor {++others}");
            string size = string.Create(CultureInfo.InvariantCulture, $"{s.Width} × {s.Height}");
            // Screens[i] pairs with _rawScreens[i] only because Screens and _rawScreens come from
            // the same read. RefreshScreens assigns Screens before it calls this method.
            return new CrosshairMonitorViewModel(Screens[i], name, size,
                left: Math.Round((s.X - left) * scale), top: Math.Round((s.Y - top) * scale),
                width: Math.Round(s.Width * scale) - 6, height: Math.Round(s.Height * scale) - 6,
                picked => SelectedScreen = picked.Choice);
        }).ToList();
        // The new pictures start unchecked, so the current choice is marked on them here.
        foreach (var m in laid) m.IsSelected = m.Choice == SelectedScreen;
        return laid;
    }

    /// <summary>Puts the check on the monitor being picked — the list itself does not change when a choice does.</summary>
    private void RefreshMonitorSelection()
    {
        foreach (var m in Monitors) m.IsSelected = m.Choice == SelectedScreen;
    }

    /// <summary>Opens the monitor pictures, reading the monitors again first.</summary>
    [RelayCommand]
    private void OpenMonitors() { RefreshScreens(); IsMonitorPickerOpen = true; }

    [RelayCommand]
    private void CloseMonitors() => IsMonitorPickerOpen = false;

    /// <summary>Reads the monitors again and refreshes the list only when they have changed.</summary>
    private void RefreshScreens()
    {
        IReadOnlyList<CrosshairScreenChoice> fresh = ReadScreens();
        // If the monitors are unchanged, the existing Monitors objects are kept along with the
        // bindings to them. SequenceEqual uses the choices' own equality.
        if (fresh.SequenceEqual(Screens)) return;
        Screens = fresh;
        Monitors = LayOutMonitors();
        OnPropertyChanged(nameof(Screens));
        // SelectedScreen is notified because the saved Id may be missing from the fresh list. In
        // that case the getter falls back to the first monitor.
        OnPropertyChanged(nameof(SelectedScreen));
        OnPropertyChanged(nameof(HasScreens));
        OnPropertyChanged(nameof(Monitors));
        OnPropertyChanged(nameof(MonitorsWidth));
        OnPropertyChanged(nameof(MonitorsHeight));
    }

    /// <summary>Whether the troubleshooting tips on the crosshair page are shown.</summary>
    [ObservableProperty]
    public partial bool IsHelpOpen { get; set; }

    [RelayCommand]
    private void ToggleHelp() => IsHelpOpen = !IsHelpOpen;

    /// <summary>
    /// The troubleshooting tips, worded for the current state — re-read on every state change
    /// that could change the causes (crosshair on, monitor, key).
    /// </summary>
    public IReadOnlyList<CrosshairTip> HelpTips
    {
        get
        {
            var causes = new List<(string Title, string Detail)>();
            if (!IsOn) causes.Add((Loc.T("Turn it on."), Loc.T("Use the switch at the top of this page, then start your game.")));
            causes.Add((Loc.T("Use borderless or windowed."),
                Loc.T("Change it in the game's video settings. A game in exclusive fullscreen draws over the crosshair.")));
            causes.Add((Loc.T("Check the monitor."),
                Loc.T($"It shows on {SelectedScreen?.Label ?? Loc.T("the main monitor")}. Pick another under Monitor.")));
            causes.Add((Loc.T($"Press {KeyName}."), Loc.T("You may have hidden it with the show/hide key.")));
            causes.Add((Loc.T("Keep Combo's Tweaks open."), Loc.T("Minimised is fine. Closing the app takes the crosshair away.")));
            if (OnlyOverGames) causes.Add((Loc.T("Click into your game."),
                Loc.T("Only over games is on, so it shows while the game is the window in front. If your game still isn't found, turn Only over games off in Settings.")));
            // The tips are numbered from 1 in the order added. The number shifts when the "Turn it
            // on" tip is left out.
            List<CrosshairTip> list = [.. causes.Select((t, i) => new CrosshairTip((i + 1).ToString(CultureInfo.CurrentCulture), t.Title, t.Detail))];
            return list;
        }
    }

    /// <summary>Tells the help's bindings to recompute — the values are read fresh every time.</summary>
    private void RefreshHelp() => OnPropertyChanged(nameof(HelpTips));

    /// <summary>
    /// An explicit _editingId takes priority over whichever crosshair is shown as selected.
    /// </summary>
    private CrosshairTileViewModel? EditingTile => Tiles.FirstOrDefault(t => t.Id == (_editingId ?? Shown(Current).Selected));

    /// <summary>The player's own crosshair being edited — named on save, unlike a preset.</summary>
    private CrosshairTileViewModel? EditingOwn => EditingTile is { IsOwn: true } own ? own : null;

    /// <summary>The next "My crosshair " number.</summary>
    private int NextNumber => CrosshairIds.Next(Current);

    /// <summary>
    /// The designer's "Crosshair" field: what Save would name this, typed there or suggested —
    /// the own crosshair being edited's name, otherwise the name a new save would get.
    /// </summary>
    public string EditName
    {
        // A typed name overrides the suggestion. Setting the name to null goes back to the
        // suggested name.
        get => _typedName ?? EditingOwn?.Name ?? Loc.T($"My crosshair {NextNumber}");
        set { _typedName = value; OnPropertyChanged(); }
    }

    /// <summary>"Save" on the player's own crosshair, "Save as my crosshair" everywhere else.</summary>
    public string SaveLabel => EditingOwn == null ? Loc.T("Save as my crosshair") : Loc.T("Save");

    /// <summary>Whether the crosshair being edited is the player's own.</summary>
    public bool CanSaveAsNew => EditingOwn != null;

    /// <summary>The designer's message.</summary>
    [ObservableProperty]
    public partial string? DesignerMessage { get; private set; }
}
