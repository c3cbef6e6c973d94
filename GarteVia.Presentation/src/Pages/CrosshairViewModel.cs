/*
 * Builds and holds the state of the crosshair page, which implements ICrosshairLibrary for its own
 * tiles. The constructor loads the stored crosshair settings and wraps the paid-plan check in a
 * PlanLock. It turns the ready-made presets and the saved crosshairs into tiles, then works out
 * which crosshair is being edited. Later refreshes are driven by events: plan changes call
 * OnPlanChanged, and any change to Saved calls RefreshMine. The page's many editor, canvas,
 * shortcut and folder settings sit in private fields with fixed starting values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarteVia.Core.Crosshair;
using GarteVia.Core.Licensing;
using GarteVia.Core.Localization;
using GarteVia.Core.Monitoring;
using GarteVia.Presentation.Services;
using GarteVia.Presentation.Upgrade;

namespace GarteVia.Presentation.Pages;

public sealed partial class CrosshairViewModel : PageViewModel, ICrosshairLibrary
{
    private readonly SettingsStore _settings;
    private readonly ICrosshairOverlay? _overlay;
    /// <summary>
    /// Replaced in the constructor by the stored settings, or by a new CrosshairSettings when none
    /// are stored, so it is not null once construction ends.
    /// </summary>
    private CrosshairSettings _current;
    private bool _running;
    private bool _hiddenByKey;
    private string? _editingId;
    private string? _typedName;
    private readonly List<CrosshairDesign> _undo = [];
    private readonly List<CrosshairDesign> _redo = [];

    public const int MaxHistory = 100;
    private bool _inDrag;
    private CrosshairAimAction _aimMode;

    private bool _batching;

    /// <summary>The saved crosshairs.</summary>
    public ObservableCollection<CrosshairTileViewModel> Saved { get; } = [];

    /// <summary>The mixed list the grid shows.</summary>
    public ObservableCollection<object> MyTiles { get; } = [];

    public const int DefaultZoom = 8;

    public const double MaxPan = 600;

    private IReadOnlyList<CrosshairBackdropChoice>? _backdrops;
    /// <summary>
    /// Starts at DefaultZoom, so the constant and this field's first value always match.
    /// </summary>
    private int _zoom = DefaultZoom;
    private IReadOnlyList<CrosshairScreen> _rawScreens = [];
    private double _canvasWidth = 560;
    private double _canvasHeight = 520;
    private bool _helpOpen = true;
    private bool _showIdField = true;
    private int _emptyTip = -1;
    private string _keyUsed = string.Empty;
    private string _padUsed = string.Empty;
    private int _keyShortcut = -1;
    private int _padShortcut = -1;
    private string _filter = "all";
    private string _filterText = string.Empty;
    private string _positionName = string.Empty;
    private IReadOnlyCollection<CrosshairArm>? _armsBeforeOff;
    private string? _newProgram;
    private string? _newProgramName;
    private CrosshairDesign _drawn;
    private bool _inGesture;
    private bool _gestureRemembered;
    private bool _typingLetters;

    public const int DefaultGlow = 4;
    private int? _glowBeforeOff;
    public const int NewImageSide = 40;
    private (int, int) _dragFrom;
    private const string FolderPrefix = "folder-";
    private string? _renamingFolder;
    private string? _newFolderFor;
    /// <summary>
    /// Null until something is recorded. When set, it holds the removed crosshair with its
    /// position, its favourite flag, its folders and the shortcut slots it was bound to.
    /// </summary>
    private (SavedCrosshair Saved, int Index, bool Favourite, IReadOnlyList<string> InFolders, IReadOnlyList<(int Slot, CrosshairShortcut To)> Keys)? _lastDeleted;
    public const int RecentShown = 6;
    private IGameActivity? _games;
    private SynchronizationContext? _ui;
    private string? _activeGame;
    private string? _overrideFor;
    /// <summary>
    /// The Windows virtual-key code for Escape.
    /// </summary>
    private const uint VkEscape = 27u;
    private KeyTarget _keyTarget;
    private KeyTarget _padTarget;
    private int _padCapture;

    private CrosshairTab _openTab;
    private string? _libraryMessage;
    private bool _monitorsOpen;
    private bool _aimPickerOpen;
    private string? _layerName;
    private double _panX;
    private double _panY;
    private string? _folderName;
    private bool _pasteCodeOpen;
    private string? _hexText;
    private string? _pasteCode;
    private string? _nextKeyText;
    private bool _capturingKey;
    private bool _capturingPad;
    private bool _addingProfile;
    private bool _defaultOnly;
    private CrosshairGameChoice? _selectedGame;
    private CrosshairTileViewModel? _aimCrosshair;
    private bool _savingPosition;
    private string? _gameStatus;
    private string? _keyHint;
    private string? _cursorMessage;
    private string? _padHint;
    private bool _cursorAdded;
    private bool _showingAgain;
    private SettingsViewModel? _settingsPage;

    /// <summary>The crosshairs that fit the current filter and search.</summary>
    public ObservableCollection<CrosshairTileViewModel> VisiblePresets { get; } = new();

    /// <summary>The crosshairs used most recently.</summary>
    public ObservableCollection<CrosshairTileViewModel> RecentTiles { get; } = new();

    /// <summary>The chips on the add-menu.</summary>
    public IReadOnlyList<CrosshairFilterChip> FilterChips { get; private set; } = Array.Empty<CrosshairFilterChip>();

    /// <summary>The chips that pick a position among the saved ones.</summary>
    public ObservableCollection<CrosshairPositionChip> PositionChips { get; } = [];

    /// <summary>The programs added so far, each with its crosshair.</summary>
    public ObservableCollection<CrosshairProfileRow> ProfileRows { get; } = new();

    /// <summary>The programs that can be given a crosshair of their own.</summary>
    public ObservableCollection<CrosshairGameChoice> GameChoices { get; } = new();

    public ObservableCollection<CrosshairShortcutRow> ShortcutRows { get; } = [];

    public CrosshairViewModel(
        SettingsStore settings, GarteVia.Presentation.Upgrade.IPlanSource cards, GarteVia.Presentation.Services.ICrosshairOverlay overlay)
    {
        // Only settings and cards are checked. overlay may be null and is kept in the nullable
        // _overlay field.
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(cards);
        _settings = settings;
        _overlay = overlay;
        // If the stored settings have no crosshair section, a default CrosshairSettings is used.
        _current = settings.Load().Crosshair ?? new CrosshairSettings();
        // A stored Nothing aim action is not used as the editor's aim mode; Hide takes its place,
        // and any other stored value is kept as is.
        _aimMode = _current.WhenAiming == CrosshairAimAction.Nothing
            ? CrosshairAimAction.Hide
            : _current.WhenAiming;
        Lock = new PlanLock(cards, PlanFeature.CrosshairPlus, GarteVia.Core.Localization.Loc.T("Making, editing and saving your own crosshairs, 4 ready-made ones, a crosshair for each game, the key and the monitor stay free."));
        // The handler captures this instance, so OnPlanChanged runs for every Changed event the
        // lock raises while the lock lives.
        Lock.Changed += (_, _) => OnPlanChanged();

        var presets = new List<CrosshairTileViewModel>();
        // Only presets that need Plus lock while the plan is locked, so free ready-made designs can
        // still be picked, and are tagged Free while the plan is locked.
        presets.AddRange(CrosshairPresets.All.Select(p => new CrosshairTileViewModel(p.Id, GarteVia.Core.Localization.Loc.T(p.Name), p.Design, false,
            isLocked: () => p.NeedsPlus && Lock.IsLocked,
            isFreePlan: () => Lock.IsLocked,
            pick: PickTile, edit: EditTile) { Library = this }));
        // Presets exposes a read-only wrapper, so callers cannot add or remove presets through it.
        Presets = presets.AsReadOnly();

        // The saved tiles are added before the CollectionChanged handler is attached, so these
        // adds do not each call RefreshMine. The single call after subscribing covers them all.
        foreach (var saved in Current.Saved)
        {
            Saved.Add(SavedTile(saved));
        }
        // From here on, every add, remove or move in Saved calls RefreshMine.
        Saved.CollectionChanged += (_, _) => RefreshMine();
        RefreshMine();

        Screens = ReadScreens();
        Monitors = LayOutMonitors();
        // The edited crosshair is the one last edited; with none, the selected one.
        var editing = Current.Editing;
        // Example: if Editing is "abc" and a tile has Id "abc", that tile is edited. If Editing is
        // null, or no tile has that Id, the id falls back to Current.Selected.
        _editingId = editing is not null && Tiles.Any(t => t.Id == editing)
            ? editing
            : Current.Selected;
        // These run after _editingId is set, so the selection, shortcut rows and position chips
        // are built against the final edited id.
        RefreshSelection();
        RebuildShortcutRows();
        RebuildPositionChips();
    }

    public override string Key => "crosshair";
    public override string Title => GarteVia.Core.Localization.Loc.T("Combo Crosshair");
    public override string Icon => "crosshair";
    public override string Subtitle => GarteVia.Core.Localization.Loc.T("Your own crosshair on top of any game that runs borderless or windowed.");
    /// <summary>
    /// The "New" badge shows until Current.Seen is true, and then the property returns null.
    /// </summary>
    public override string? Badge => Current.Seen ? null : GarteVia.Core.Localization.Loc.T("New");
    /// <summary>
    /// Three localised parts are joined with single spaces. The middle sentence depends on
    /// KeepRunning: when true it describes running on from the tray, and when false it asks to keep
    /// the app open.
    /// </summary>
    public string Note => GarteVia.Core.Localization.Loc.T("It shows in games that run borderless or windowed. A game in exclusive fullscreen draws over it, so set the game to borderless.") + " " + (Current.KeepRunning ? GarteVia.Core.Localization.Loc.T("It stays on after you close Combo's Tweaks, from a small icon in the tray.") : GarteVia.Core.Localization.Loc.T("Keep Combo's Tweaks open while you play (minimised is fine).")) + " " + GarteVia.Core.Localization.Loc.T("Some tournaments don't allow crosshair overlays.");

    /// <summary>
    /// Set once in the constructor. The preset tiles read its IsLocked state whenever they are
    /// asked.
    /// </summary>
    public Upgrade.PlanLock Lock { get; }

    public IReadOnlyList<CrosshairTileViewModel> Presets { get; }
}
