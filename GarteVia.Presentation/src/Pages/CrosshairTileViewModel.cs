using System.Diagnostics.CodeAnalysis;
using GarteVia.Core.Crosshair;
using GarteVia.Core.Localization;
using GarteVia.Core.Licensing;
using GarteVia.Core.Tweaks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// One design tile on the Crosshair page. Picking it makes it the chosen
/// crosshair. Own designs also offer edit, duplicate and delete; a design
/// the user cannot afford shows its tier instead of a tag.
/// </summary>
public sealed partial class CrosshairTileViewModel : ObservableObject
{
    /// <summary>
    /// The lock and free-plan checks are callbacks rather than stored flags, so a tile always
    /// reports the plan as it is now and only needs a notification when that plan changes.
    /// </summary>
    private readonly Func<bool> _isLocked;
    private readonly Func<bool> _isFreePlan;
    /// <summary>
    /// The page owns picking and editing, and the tile hands itself over so the page knows which
    /// design was chosen.
    /// </summary>
    private readonly Action<CrosshairTileViewModel> _pick;
    private readonly Action<CrosshairTileViewModel> _edit;

    public CrosshairTileViewModel(string id, string name, CrosshairDesign design, bool isOwn, Func<bool> isLocked, Func<bool> isFreePlan, Action<CrosshairTileViewModel> pick, Action<CrosshairTileViewModel> edit)
    {
        Id = id;
        Name = name;
        Design = design;
        IsOwn = isOwn;
        _isLocked = isLocked;
        _isFreePlan = isFreePlan;
        _pick = pick;
        _edit = edit;
    }

    /// <summary>The design's stable id, which is what gets chosen.</summary>
    public string Id { get; }

    /// <summary>
    /// FavouriteName and MoreName are rebuilt from the name, so renaming raises them along with
    /// Name itself.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FavouriteName), nameof(MoreName))]
    public partial string Name { get; private set; }

    /// <summary>The design shown as this tile's preview.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Categories), nameof(Details), nameof(PreviewZoom))]
    public partial CrosshairDesign Design { get; private set; }

    /// <summary>Whether this design is saved to the account (edit, duplicate or delete it).</summary>
    public bool IsOwn { get; }

    /// <summary>Whether the design sits above the user's plan.</summary>
    public bool IsLocked => _isLocked();

    /// <summary>
    /// A locked design cannot be edited, even a shown one that would only be copied.
    /// </summary>
    public bool CanEdit => !IsLocked;


    /// <summary>A shown design is free on a plan that doesn't have it; own designs aren't labelled.</summary>
    public string? Tag => IsOwn ? Loc.T("Yours") : (_isFreePlan() && !IsLocked ? Loc.T("Free") : null);

    /// <summary>Name plus the condition, spoken for a locked tile.</summary>
    public string AccessibleName => IsLocked ? Loc.T($"{Name}, needs {Loc.T(TweakTiers.Display(Plans.TierOf(PlanFeature.CrosshairPlus)))}") : Name;

    /// <summary>The edit action's name, which for a shown design offers to make an own copy.</summary>
    public string EditName => IsOwn ? Loc.T($"Edit {Name}") : Loc.T($"Make your own from {Name}");

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    [RelayCommand] private void Pick() => _pick(this);
    [RelayCommand] private void Edit() => _edit(this);

    internal void Update(string name, CrosshairDesign design)
    {
        Name = name;
        Design = design;
        // AccessibleName and EditName read Name but are not covered by NotifyPropertyChangedFor,
        // so they are raised here after the name has been set.
        OnPropertyChanged(nameof(AccessibleName));
        OnPropertyChanged(nameof(EditName));
    }

    /// <summary>Re-reads whether the user can afford the design, for when the plan changes.</summary>
    internal void RefreshLock()
    {
        // IsLocked, CanEdit, Tag and AccessibleName are computed from the plan callbacks and never
        // stored, so nothing tells the view they changed until these notifications are raised by
        // hand.
        OnPropertyChanged(nameof(IsLocked));
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(Tag));
        OnPropertyChanged(nameof(AccessibleName));
        // CanShare follows IsLocked, and the folder flags follow the plan through the library, so
        // a plan change has to re-read those as well.
        RefreshLibrary();
    }

    // --- library actions, which need a library to know the rest of it ---

    /// <summary>The loaded library the tile's library actions run against; null before it loads.</summary>
    internal ICrosshairLibrary? Library { get; set; }

    /// <summary>Whether this design sits at the top of the list.</summary>
    public bool IsFavourite => Library?.IsFavourite(Id) ?? false;

    /// <summary>Which built in category chips cover for this design.</summary>
    public CrosshairCategory Categories => CrosshairCategories.Of(Design);

    /// <summary>The tile's size and kind, for whoever uses it with a keyboard.</summary>
    public string Details
    {
        get
        {
            var (w, h) = CrosshairGeometry.Size(Design);
            // Both sizes use the current culture, so the figures group and read the same way as
            // the rest of the page.
            return Loc.T($"{CrosshairViewModel.KindName(CrosshairCategories.Main(Categories))} · {w.ToString(System.Globalization.CultureInfo.CurrentCulture)} × {h.ToString(System.Globalization.CultureInfo.CurrentCulture)} px");
        }
    }

    /// <summary>How much to scale this design's geometry in its tile, roughly 72px of size on screen up to a cap.</summary>
    public double PreviewZoom
    {
        get
        {
            var (w, h) = CrosshairGeometry.Size(Design);
            int extent = Math.Max(w, h);
            // Integer division, so a design 20px wide gives 72 / 20 = 3 and one 100px wide gives
            // 0, which the clamp raises to 1. An empty design has zero extent and gets a fixed
            // zoom of 2 rather than dividing by zero.
            return extent == 0 ? 2 : Math.Clamp(72 / extent, 1, 4);
        }
    }

    /// <summary>What the favourite action calls out, for a reader who can't see the star.</summary>
    public string FavouriteName => IsFavourite ? Loc.T($"Remove {Name} from favourites") : Loc.T($"Add {Name} to favourites");

    /// <summary>The same, in the words for the menu that holds it.</summary>
    public string FavouriteMenuText => IsFavourite ? Loc.T("Remove from favourites") : Loc.T("Add to favourites");

    /// <summary>Only a design saved to the account can be deleted.</summary>
    public bool CanDelete => IsOwn;

    /// <summary>
    /// A design above the user's plan cannot be shared.
    /// </summary>
    public bool CanShare => !IsLocked;

    /// <summary>Whether to offer the folder actions at all: the plan has folders and there is a library to tell the folders from.</summary>
    public bool CanUseFolders => Library?.CanUseFolders ?? false;

    /// <summary>The other folders this design could move to, each with what choosing it would do.</summary>
    public IReadOnlyList<CrosshairFolderChoice> FolderChoices => Library?.FolderChoices(this) ?? Array.Empty<CrosshairFolderChoice>();

    /// <summary>Whether there is anywhere else to move it to, which gates the move group.</summary>
    public bool HasFolders => FolderChoices.Count > 0;

    /// <summary>The overflow menu's name for whoever opens it, since its icon button has no words of its own.</summary>
    public string MoreName => Loc.T($"More for {Name}");

    /// <summary>
    /// Every library command does nothing while Library is null, so a tile can be bound and pressed
    /// before the library loads.
    /// </summary>
    [RelayCommand]
    private void ToggleFavourite() => Library?.ToggleFavourite(this);

    [RelayCommand]
    private void Duplicate() => Library?.Duplicate(this);

    [RelayCommand]
    private void CopyCode() => Library?.CopyCode(this);

    /// <summary>
    /// With no library there is no task to await, so a completed task is returned to let the
    /// command finish.
    /// </summary>
    [RelayCommand]
    private Task ExportAsync() => Library?.ExportAsync(this) ?? Task.CompletedTask;

    [RelayCommand]
    private void Delete() => Library?.Delete(this);

    [RelayCommand]
    private void NewFolderWith() => Library?.NewFolderWith(this);

    [RelayCommand]
    private void ShowFoldersUpgrade() => Library?.ShowUpgrade();

    /// <summary>Re-reads the library flags, for when the library loads or the plan changes.</summary>
    internal void RefreshLibrary()
    {
        // These read the library, which can be null before it loads and then change under the
        // tile, so a single pass raises all of them together.
        foreach (var p in new[] { nameof(IsFavourite), nameof(FavouriteName), nameof(FavouriteMenuText), nameof(CanShare), nameof(CanUseFolders), nameof(FolderChoices), nameof(HasFolders) })
            OnPropertyChanged(p);
    }
}

/// <summary>A monitor the editor can put a design on, carrying its screen label.</summary>
public sealed record CrosshairScreenChoice(string Id, string Label)
{
    /// <summary>
    /// The label is returned so that a list or box showing the choice displays the screen label
    /// rather than the record's full text.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>One monitor in the editor's screen preview, which picks the screen by being pressed.</summary>
public sealed partial class CrosshairMonitorViewModel : ObservableObject
{
    private readonly Action<CrosshairMonitorViewModel> _pick;

    public CrosshairMonitorViewModel(CrosshairScreenChoice choice, string name, string size, double left, double top, double width, double height, Action<CrosshairMonitorViewModel> pick)
    {
        _pick = pick;
        Choice = choice;
        Name = name;
        Size = size;
        Left = left;
        Top = top;
        Width = width;
        Height = height;
    }

    /// <summary>The screen this monitor puts the crosshair on.</summary>
    public CrosshairScreenChoice Choice { get; }

    /// <summary>The monitor's label, shown on the monitor itself and heard by it.</summary>
    public string Name { get; }

    /// <summary>The monitor's pixel size, for telling same-named monitors apart.</summary>
    public string Size { get; }

    /// <summary>Where the monitor sits in the preview.</summary>
    public double Left { get; }
    public double Top { get; }
    public double Width { get; }
    public double Height { get; }

    /// <summary>Name plus size, spoken for the whole button.</summary>
    public string AccessibleName => Name + ", " + Size;

    /// <summary>
    /// Selection is set from outside when another monitor is picked; the monitor never clears its
    /// own flag.
    /// </summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    [RelayCommand] private void Pick() => _pick(this);
}

/// <summary>The tile that ends the list and makes a new design.</summary>
public sealed record CrosshairNewTile(IRelayCommand Command);

/// <summary>One way of backing the crosshair: off, or a shade the user picks.</summary>
public sealed partial class CrosshairBackdropChoice : ObservableObject
{
    /// <summary>
    /// Selection is read from the owner each time, so every choice follows one shared backdrop
    /// value and only needs Refresh to tell the view.
    /// </summary>
    private readonly Func<bool> _isSelected;
    private readonly Action<CrosshairBackdrop> _pick;

    public CrosshairBackdropChoice(CrosshairBackdrop backdrop, string name, Func<bool> isSelected, Action<CrosshairBackdrop> pick)
    {
        _isSelected = isSelected;
        _pick = pick;
        Backdrop = backdrop;
        Name = name;
    }

    /// <summary>What picking this choice sets the crosshair's backdrop to.</summary>
    public CrosshairBackdrop Backdrop { get; }

    /// <summary>How a reader is told this choice apart from the others.</summary>
    public string Name { get; }

    /// <summary>Whether the crosshair is on this choice right now.</summary>
    public bool IsSelected => _isSelected();

    /// <summary>
    /// The backdrop is passed rather than the choice itself, so the owner sets the value and then
    /// refreshes every choice.
    /// </summary>
    [RelayCommand]
    private void Pick() => _pick(Backdrop);

    /// <summary>Re-reads the selection, for when the backdrop changes from any other way.</summary>
    internal void Refresh() => OnPropertyChanged(nameof(IsSelected));
}
