/*
 * Edits the layer list of the current crosshair design and holds the library's search, filter,
 * folder and sort state. Every layer command rebuilds the list from `d.Clamped()` inside `Edit`,
 * then moves `SelectedLayerIndex` to follow the change. The bound `Layer*` properties read the
 * selected layer with fixed fallbacks and write through `EditLayer`, which changes nothing unless
 * a layer is selected and editing is allowed. `LayersChanged` re-raises every layer-bound property
 * and re-queries each command's CanExecute. The sort flags save through `Save` and then refresh
 * the library view.
 */
using System.Runtime.CompilerServices;
using GarteVia.Core.Crosshair;
using GarteVia.Core.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarteVia.Presentation.Upgrade;

namespace GarteVia.Presentation.Pages;

public sealed partial class CrosshairViewModel : PageViewModel, ICrosshairLibrary
{
    [RelayCommand(CanExecute = nameof(CanAddLayer))]
    private void AddLayer(string kind)
    {
        // CanExecute is checked again because the command can be invoked directly. An unknown kind
        // name or Image adds nothing, since an image is added with its own command.
        if (!CanAddLayer(kind) || !Enum.TryParse<CrosshairLayerKind>(kind, out var k)
            || k == CrosshairLayerKind.Image)
            return;

        // A new layer lands visibly: a colour, enough to be seen, placed over the
        // previous topmost layer so the whole thing is reachable rather than hidden under
        // what is already there.
        var b = new CrosshairLayer { Color = CrosshairSimple.Color(Design), Outline = CrosshairSimple.Outline(Design) };
        // Any kind not named in this switch, Chevron among them, falls to the last arm and gets a
        // bottom-facing arm with gap 6, length 5 and thickness 2.
        var layer = k switch
        {
            CrosshairLayerKind.Line => b with { Kind = k, Direction = CrosshairArm.Top, Gap = 8, Length = 6, Thickness = 2 },
            CrosshairLayerKind.Dot => b with { Kind = k, Size = 2, Y = 10 },
            CrosshairLayerKind.Circle => b with { Kind = k, Size = 14, Thickness = 1 },
            CrosshairLayerKind.Rectangle => b with { Kind = k, Length = 15, Height = 15, Thickness = 1 },
            CrosshairLayerKind.Text => b with { Kind = k, Text = "GG", Size = 2, Y = 20 },
            _ => b with { Kind = k, Direction = CrosshairArm.Bottom, Gap = 6, Length = 5, Thickness = 2 },
        };

        // The index is taken before the edit because the new layer is appended, so its index is
        // the old count: with 3 layers it lands at index 3.
        var at = CurrentLayers.Count;
        Edit(d => d.WithLayers([.. d.Clamped().Layers, layer]));
        SelectLayer(at);
    }

    /// <summary>
    /// Adding is allowed only while layers can be edited and the design is below MaxLayers, so a
    /// full design disables the add buttons.
    /// </summary>
    private bool CanAddLayer(string kind) => CanEditLayers && CurrentLayers.Count < CrosshairDesign.MaxLayers;

    [RelayCommand(CanExecute = nameof(CanDuplicateLayer))]
    private void DuplicateLayer()
    {
        if (!CanDuplicateLayer() || SelectedLayer is null) return;
        // The copy goes straight after the original: duplicating index 1 puts the copy at 2 and
        // shifts every later layer up by one.
        var at = SelectedLayerIndex + 1;
        // The copy is moved 4 units right and down so it does not sit exactly over the original.
        // Its Role is reset to Auto rather than copied.
        var copy = SelectedLayer with
        {
            Role = CrosshairRole.Auto,
            X = SelectedLayer.X + 4,
            Y = SelectedLayer.Y + 4,
        };
        Edit(d =>
        {
            var layers = d.Clamped().Layers.ToList();
            layers.Insert(at, copy);
            return d.WithLayers(layers);
        });
        // Selection moves to the new copy, not the original.
        SelectedLayerIndex = at;
    }

    private bool CanDuplicateLayer() => CanEditLayers && HasSelectedLayer && CurrentLayers.Count < CrosshairDesign.MaxLayers;

    [RelayCommand(CanExecute = nameof(CanEditSelectedLayer))]
    private void DeleteLayer()
    {
        if (!CanEditSelectedLayer()) return;
        var at = SelectedLayerIndex;
        // The selection is cleared before the list shrinks, so nothing reads an index that could
        // now point at a different layer or past the end.
        SelectedLayerIndex = -1;
        Edit(d => d.WithLayers(
            d.Clamped().Layers.Where((_, i) => i != at)));
        // The same index is reselected, which now holds the next layer, or the last one if the
        // deleted layer was last. Deleting index 2 of 3 selects min(2, 1) = 1. Deleting the only
        // layer gives min(0, -1) = -1, leaving nothing selected.
        SelectedLayerIndex = Math.Min(at, CurrentLayers.Count - 1);
    }

    [RelayCommand(CanExecute = nameof(CanMoveLayerUp))]
    private void MoveLayerUp() => MoveSelected(+1);
    /// <summary>
    /// "Up" means a higher index, later in the stored order, so it is disabled on the last layer
    /// and "Down" is disabled on index 0.
    /// </summary>
    private bool CanMoveLayerUp() => CanEditSelectedLayer() && SelectedLayerIndex < CurrentLayers.Count - 1;
    [RelayCommand(CanExecute = nameof(CanMoveLayerDown))]
    private void MoveLayerDown() => MoveSelected(-1);
    private bool CanMoveLayerDown() => CanEditSelectedLayer() && SelectedLayerIndex > 0;

    /// <summary>
    /// Moves the selected layer one step up (by=+1, <see cref="MoveLayerUpCommand"/>)
    /// or down (by=-1, <see cref="MoveLayerDownCommand"/>) in the stored order.
    /// </summary>
    private void MoveSelected(int by)
    {
        var from = SelectedLayerIndex;
        var to = from + by;
        // The bounds are checked again here because the command can be invoked without its
        // CanExecute being asked first.
        if (!CanEditSelectedLayer() || to < 0 || to >= CurrentLayers.Count)
            return;
        Edit(d =>
        {
            var layers = d.Clamped().Layers.ToList();
            (layers[from], layers[to]) = (layers[to], layers[from]);
            return d.WithLayers(layers);
        });
        // Selection follows the moved layer to its new index.
        SelectedLayerIndex = to;
    }

    private bool CanEditSelectedLayer() => CanEditLayers && HasSelectedLayer;

    /// <summary>
    /// Only the layer whose position equals index is replaced. An index outside the list matches no
    /// position and leaves the layers unchanged.
    /// </summary>
    private void EditLayerAt(int index, Func<CrosshairLayer, CrosshairLayer> change) =>
        Edit(d => d.WithLayers(
            d.Clamped().Layers.Select((l, i) => i == index ? change(l) : l)));

    private void EditLayer(Func<CrosshairLayer, CrosshairLayer> change)
    {
        // With no selection, or while editing is disallowed, every property setter that goes
        // through here does nothing.
        if (CanEditSelectedLayer()) EditLayerAt(SelectedLayerIndex, change);
    }

    public string? LayerTitle => SelectedLayer is null
        ? null : LayerName(CurrentLayers, SelectedLayerIndex);
    public CrosshairLayerKind LayerKind => SelectedLayer?.Kind ?? CrosshairLayerKind.Line;

    public bool LayerVisible
    {
        // These getters fall back to fixed defaults when no layer is selected: hidden, opacity
        // 100, and 0 or 1 for the sizes.
        get => SelectedLayer?.Visible ?? false;
        set => EditLayer(l => l with { Visible = value });
    }

    public string LayerColorText
    {
        get => SelectedLayer?.Clamped().Color ?? string.Empty;
        set
        {
            // Text that is not a valid colour is not stored. Raising the change makes the box
            // re-read the stored colour and drop what was typed. Valid text is stored in the form
            // FormatColor gives it.
            if (CrosshairDesign.TryParseColor(value, out var rgb))
                EditLayer(l => l with { Color = CrosshairDesign.FormatColor(rgb) });
            else
                OnPropertyChanged(nameof(LayerColorText));
        }
    }

    [RelayCommand]
    private void PickLayerColor(string? color) => LayerColorText = color ?? string.Empty;

    public int LayerOpacity { get => SelectedLayer?.Opacity ?? 100; set => EditLayer(l => l with { Opacity = value }); }
    public int LayerOutline { get => SelectedLayer?.Outline ?? 0; set => EditLayer(l => l with { Outline = value }); }
    public int LayerX { get => SelectedLayer?.X ?? 0; set => EditLayer(l => l with { X = value }); }
    public int LayerY { get => SelectedLayer?.Y ?? 0; set => EditLayer(l => l with { Y = value }); }
    public int LayerGap { get => SelectedLayer?.Gap ?? 0; set => EditLayer(l => l with { Gap = value }); }
    public int LayerLength { get => SelectedLayer?.Length ?? 1; set => EditLayer(l => KeepShape(l with { Length = value }, true)); }
    public int LayerHeight { get => SelectedLayer?.Height ?? 1; set => EditLayer(l => KeepShape(l with { Height = value }, false)); }
    public int LayerSize { get => SelectedLayer?.Size ?? 1; set => EditLayer(l => l with { Size = value }); }
    public int LayerThickness { get => SelectedLayer?.Thickness ?? 1; set => EditLayer(l => l with { Thickness = value }); }

    [RelayCommand(CanExecute = nameof(CanEditSelectedLayer))]
    private void CentreLayer() => EditLayer(l => l with { X = 0, Y = 0 });

    public bool LayerFacesUp
    {
        // With no selection, null compared with Top is false, so no direction box shows as
        // checked.
        get => SelectedLayer?.Direction == CrosshairArm.Top;
        set => SetDirection(value, CrosshairArm.Top);
    }

    public bool LayerFacesDown
    {
        get => SelectedLayer?.Direction == CrosshairArm.Bottom;
        set => SetDirection(value, CrosshairArm.Bottom);
    }

    public bool LayerFacesLeft
    {
        get => SelectedLayer?.Direction == CrosshairArm.Left;
        set => SetDirection(value, CrosshairArm.Left);
    }

    public bool LayerFacesRight
    {
        get => SelectedLayer?.Direction == CrosshairArm.Right;
        set => SetDirection(value, CrosshairArm.Right);
    }

    private void SetDirection(bool on, CrosshairArm side)
    {
        // These act like radio buttons: only the assignment of true acts, and the false from the
        // box being unchecked is ignored. Picking the side the layer already faces makes no edit.
        if (on && SelectedLayer is { } layer && layer.Direction != side)
            EditLayer(x => x with { Direction = side });
    }

    // What each kind derives its runtime shape from decides which settings mean anything.
    public bool LayerHasDirection => LayerKind is CrosshairLayerKind.Line or CrosshairLayerKind.Chevron;
    public bool LayerHasGap => LayerKind is CrosshairLayerKind.Line or CrosshairLayerKind.Chevron;
    public bool LayerHasLength => LayerKind is CrosshairLayerKind.Line or CrosshairLayerKind.Chevron or CrosshairLayerKind.Rectangle or CrosshairLayerKind.Image;
    public bool LayerHasHeight => LayerKind is CrosshairLayerKind.Rectangle or CrosshairLayerKind.Image;
    public bool LayerHasSize => LayerKind is CrosshairLayerKind.Dot or CrosshairLayerKind.Circle;
    /// <summary>
    /// Thickness applies to every kind except Dot, Image and Text.
    /// </summary>
    public bool LayerHasThickness => LayerKind is not CrosshairLayerKind.Dot and not CrosshairLayerKind.Image and not CrosshairLayerKind.Text;

    public string LayerLengthLabel => Loc.T(LayerKind switch
    {
        CrosshairLayerKind.Rectangle or CrosshairLayerKind.Image => "Width",
        CrosshairLayerKind.Chevron => "Arm length",
        _ => "Length",
    });

    public string LayerSizeLabel => Loc.T(LayerKind == CrosshairLayerKind.Circle ? "Radius" : "Size");

    public string LayerThicknessLabel => Loc.T(LayerKind == CrosshairLayerKind.Rectangle ? "Frame (0: filled)" : "Thickness");

    public string LayerDirectionLabel => Loc.T(LayerKind == CrosshairLayerKind.Chevron ? "Side (its tip points at the centre)" : "Side");

    /// <summary>
    /// The 30, 10 and 1 are used only while no layer is selected.
    /// </summary>
    public int LayerMaxLength => SelectedLayer?.MaxLengthForKind ?? 30;
    public int LayerMaxSize => SelectedLayer?.MaxSizeForKind ?? 10;
    public int LayerMinThickness => SelectedLayer?.MinThicknessForKind ?? 1;

    public int MaxLayerOffset => CrosshairLayer.Limits.MaxOffset;
    /// <summary>
    /// The offset range is symmetric about zero.
    /// </summary>
    public int MinLayerOffset => -CrosshairLayer.Limits.MaxOffset;
    public int MaxRectangle => CrosshairLayer.Limits.MaxRectangle;

    public int MinLayerOpacity => CrosshairLayer.Limits.MinOpacity;

    private void LayersChanged()
    {
        // A layer removed or re-read from another account's state may have left the
        // selection pointing past the end of the list.
        if (SelectedLayerIndex >= CurrentLayers.Count)
        {
            // Stops here, so none of the notifications below are raised on this pass.
            SelectedLayerIndex = -1;
            return;
        }
        // Every layer-bound property is raised so the bindings re-read it. A property added to the
        // editor needs its name added here, or its view will not update after an edit.
        foreach (var p in new[] { nameof(LayerRows), nameof(LayerCountText), nameof(HasSelectedLayer),
            nameof(LayerTitle), nameof(LayerKind), nameof(LayerVisible),
            nameof(LayerColorText), nameof(LayerOpacity), nameof(LayerOutline), nameof(LayerX), nameof(LayerY), nameof(LayerGap),
            nameof(LayerLength), nameof(LayerHeight), nameof(LayerSize), nameof(LayerThickness),
            nameof(LayerFacesUp), nameof(LayerFacesDown), nameof(LayerFacesLeft), nameof(LayerFacesRight),
            nameof(LayerHasDirection), nameof(LayerHasGap), nameof(LayerHasLength), nameof(LayerHasHeight),
            nameof(LayerHasSize), nameof(LayerHasThickness),
            nameof(LayerLengthLabel), nameof(LayerSizeLabel), nameof(LayerThicknessLabel), nameof(LayerDirectionLabel),
            nameof(LayerMaxLength), nameof(LayerMaxSize), nameof(LayerMinThickness),
            nameof(CanEditLayers) })
            OnPropertyChanged(p);
        ExtrasChanged();
        // The layer count and the selection may have changed, so each command asks its CanExecute
        // again.
        AddLayerCommand.NotifyCanExecuteChanged();
        DuplicateLayerCommand.NotifyCanExecuteChanged();
        DeleteLayerCommand.NotifyCanExecuteChanged();
        MoveLayerUpCommand.NotifyCanExecuteChanged();
        MoveLayerDownCommand.NotifyCanExecuteChanged();
        CentreLayerCommand.NotifyCanExecuteChanged();
        ImagesChanged();
    }

    [ObservableProperty]
    public partial string SearchText { get; set; } = "";

    public bool ShowRecent => !IsFiltering && RecentTiles.Count > 0;

    /// <summary>True when the library is narrowed down at all, by what was typed or by the filter chips.</summary>
    public bool IsFiltering => SearchText.Trim().Length > 0 || _filter != "all";
    public bool HasVisibleMine => MyTiles.Count > 0;
    public bool HasVisiblePresets => VisiblePresets.Count > 0;

    /// <summary>True when a search or filter is active and has hidden every crosshair.</summary>
    public bool NoMatches => IsFiltering && !HasVisibleMine && !HasVisiblePresets;

    public string NoMatchesText
    {
        get
        {
            var query = SearchText.Trim();
            // Typed text takes precedence, so a chip filter's message shows only when the search
            // box is blank.
            if (query.Length > 0) return Loc.T($"No crosshairs match \"{query}\".");
            return _filter switch
            {
                "favourites" => Loc.T("No favourites yet. Click the star on a crosshair to keep it here."),
                var f when f.StartsWith("folder:", StringComparison.Ordinal) =>
                    Loc.T("This folder is empty. Add a crosshair with its ⋯ menu › Add to folder."),
                _ => Loc.T("Nothing here yet."),
            };
        }
    }

    /// <summary>
    /// The folder behind the current "folder:" filter, or null while none is picked, so
    /// the strip knows which of its tags takes the accent ring.
    /// </summary>
    public CrosshairFolder? SelectedFolder =>
        _filter.StartsWith("folder:", StringComparison.Ordinal)
            ? Current.Folders.FirstOrDefault(f => "folder:" + f.Id == _filter)
            : null;

    /// <summary>
    /// True while one of the user's own folders is the current filter, for the header's rename and delete actions.
    /// </summary>
    public bool IsFolderSelected => SelectedFolder is not null;

    /// <summary>Folders are an upgrade feature, so the buttons behind them are locked off while the plan is locked.</summary>
    public bool CanUseFolders => !Lock.IsLocked;

    public bool SortDefault
    {
        get => Current.LibrarySort == CrosshairSort.Default;
        set => SetSort(value, CrosshairSort.Default);
    }

    public bool SortRecent
    {
        get => Current.LibrarySort == CrosshairSort.RecentlyUsed;
        set => SetSort(value, CrosshairSort.RecentlyUsed);
    }

    public bool SortName
    {
        get => Current.LibrarySort == CrosshairSort.Name;
        set => SetSort(value, CrosshairSort.Name);
    }

    private void SetSort(bool on, CrosshairSort sort)
    {
        // Like the direction flags, only the assignment of true acts, and choosing the sort
        // already in use does nothing.
        if (!on || Current.LibrarySort == sort) return;
        Save(c => c with { LibrarySort = sort });
        // All three flags are raised because the one that was true has become false.
        OnPropertyChanged(nameof(SortDefault));
        OnPropertyChanged(nameof(SortRecent));
        OnPropertyChanged(nameof(SortName));
        // The library tiles are rebuilt so they appear in the newly saved order.
        RefreshLibraryView();
    }

    [ObservableProperty]
    public partial string? LibraryMessage { get; private set; }

    [ObservableProperty]
    public partial string? LibraryError { get; private set; }

    [ObservableProperty]
    public partial bool IsNamingFolder { get; private set; }

    [ObservableProperty]
    public partial string FolderNameText { get; set; } = "";
}
