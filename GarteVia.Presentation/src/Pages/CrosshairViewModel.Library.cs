using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using GarteVia.Core;
using GarteVia.Core.Crosshair;
using GarteVia.Core.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// The Crosshair page's library: the filter chips, the search, the sort order, favourites, copies, folders, and deleting
/// a saved crosshair with a way to take that back.
/// </summary>
public sealed partial class CrosshairViewModel : PageViewModel, ICrosshairLibrary
{
    /// <summary><c>true</c> while the paste box is open; naming a folder closes it.</summary>
    [ObservableProperty] public partial bool IsPastingCode { get; private set; }

    /// <summary>The paste box's text.</summary>
    [ObservableProperty] public partial string? PastedCode { get; set; }

    /// <summary>A kind's name in the singular, for a tile and for the search.</summary>
    public static string KindName(CrosshairCategory category) => category switch
    {
        CrosshairCategory.Cross => Loc.T("Cross"),
        CrosshairCategory.TShape => Loc.T("T-shape"),
        CrosshairCategory.Dot => Loc.T("Dot"),
        CrosshairCategory.Circle => Loc.T("Circle"),
        CrosshairCategory.Shape => Loc.T("Shape"),
        CrosshairCategory.Image => Loc.T("Image"),
        _ => Loc.T("Custom"),
    };

    /// <summary>The name a kind's filter chip goes by.</summary>
    private static string KindFilterName(CrosshairCategory category) => category switch
    {
        CrosshairCategory.Cross => Loc.T("Crosses"),
        CrosshairCategory.TShape => Loc.T("T-shapes"),
        CrosshairCategory.Dot => Loc.T("Dots"),
        CrosshairCategory.Circle => Loc.T("Circles"),
        CrosshairCategory.Shape => Loc.T("Shapes"),
        _ => Loc.T("Images"),
    };

    /// <summary>Empties <see cref="SearchText"/> and goes back to the <c>"all"</c> filter, which puts the library back to showing everything again.</summary>
    [RelayCommand]
    private void ClearSearch()
    {
        SearchText = string.Empty;
        PickFilter("all");
    }

    /// <summary>Restacks the library after <see cref="SearchText"/> or the filter changes: the filter chips, the folders, and both grids.</summary>
    private void RefreshLibraryView()
    {
        if (Presets is null) return;
        // A filter whose chip is gone (its folder was deleted, say) goes back to everything.
        if (_filter != "all" && !FilterKeys().Contains(_filter)) _filter = "all";
        FilterChips = BuildChips();
        string search = SearchText.Trim();
        // The search is trimmed once and reused for both grids. A search of only spaces counts as
        // no search, and Matches returns as soon as it sees an empty string.
        List<CrosshairTileViewModel> mine = [.. Sorted(Saved.Where(t => Matches(t, search)))];
        MyTiles.Clear();
        // The new-crosshair tile is left out while filtering, so it never shows as a match. It is
        // added before the real tiles so it stays first.
        if (!IsFiltering) MyTiles.Add(new CrosshairNewTile(NewCrosshairCommand));
        foreach (CrosshairTileViewModel tile in mine) MyTiles.Add(tile);
        VisiblePresets.Clear();
        foreach (CrosshairTileViewModel preset in Sorted(Presets.Where(t => Matches(t, search)))) VisiblePresets.Add(preset);
        RefreshRecent();
        ExportMineCommand.NotifyCanExecuteChanged();
        // These values are derived from the filter, the search and the grids without being stored,
        // so each one is raised by hand after the grids are rebuilt.
        foreach (string property in new[] { nameof(FilterChips), nameof(ShowRecent), nameof(IsFiltering),
            nameof(HasVisibleMine), nameof(HasVisiblePresets), nameof(NoMatches), nameof(NoMatchesText),
            nameof(SelectedFolder), nameof(IsFolderSelected), nameof(SavedCount), nameof(CanUseFolders) })
        {
            OnPropertyChanged(property);
        }
    }

    /// <summary>Refreshes <see cref="RecentTiles"/> from <see cref="CrosshairSettings.Recent"/>: the six latest that aren't locked.</summary>
    private void RefreshRecent()
    {
        RecentTiles.Clear();
        foreach (CrosshairTileViewModel tile in Current.Recent
                     .Select(id => Tiles.FirstOrDefault(t => t.Id == id))
                     .OfType<CrosshairTileViewModel>()
                     .Where(t => !t.IsLocked)
                     .Take(RecentShown))
        {
            RecentTiles.Add(tile);
        }
        OnPropertyChanged(nameof(ShowRecent));
    }

    /// <summary>The key of every chip <see cref="BuildChips"/> makes right now.</summary>
    private IEnumerable<string> FilterKeys() => BuildChips().Select(c => c.Key);

    /// <summary>The chips above the library: everything, favourites, one per kind of crosshair there is, and one per folder.</summary>
    private List<CrosshairFilterChip> BuildChips()
    {
        List<CrosshairFilterChip> chips =
        [
            new("all", Loc.T("All"), "layout-grid", () => _filter, PickFilter),
            new("favourites", Loc.T("Favourites"), "star", () => _filter, PickFilter),
        ];
        // One chip per kind some tile actually is (every tile's <see cref="CrosshairTileViewModel.Categories"/>).
        CrosshairCategory kinds = Tiles.Aggregate(CrosshairCategory.None, (all, t) => all | t.Categories);
        chips.AddRange(from kind in CrosshairCategories.All
                       where kinds.HasFlag(kind)
                       select new CrosshairFilterChip("cat:" + kind, KindFilterName(kind), null,
                           () => _filter, PickFilter));
        chips.AddRange(Current.Folders.Select(f => new CrosshairFilterChip("folder:" + f.Id, f.Name, "folder-open", () => _filter, PickFilter)));
        return chips;
    }

    /// <summary>Switches the library to the filter the chip carries, and closes the folder name box.</summary>
    private void PickFilter(string key)
    {
        _filter = key;
        IsNamingFolder = false;
        RefreshLibraryView();
    }

    /// <summary>Whether <paramref name="tile"/> is on the library's filter (and, while the search box is typed into, also matches it).</summary>
    private bool Matches(CrosshairTileViewModel tile, string search)
    {
        bool onFilter = _filter switch
        {
            "all" => true,
            "favourites" => Current.Favourites.Contains(tile.Id),
            _ when _filter.StartsWith("cat:", StringComparison.Ordinal) => Enum.TryParse(_filter[4..], out CrosshairCategory k) && tile.Categories.HasFlag(k),
            _ => SelectedFolder?.Items.Contains(tile.Id) == true,
        };
        if (!onFilter || search.Length == 0) return onFilter;
        // Search what a crosshair <i>is</i> too: its name, or the kind of mark it is (so "cross" finds every cross).
        CompareInfo compare = CultureInfo.CurrentCulture.CompareInfo;
        // Both case and diacritics are ignored under the current culture, so a search with or
        // without accents finds the same name.
        return compare.IndexOf(tile.Name, search, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0
               || CrosshairCategories.All.Any(k => tile.Categories.HasFlag(k)
                                                   && (compare.IndexOf(KindName(k), search, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0
                                                       || compare.IndexOf(KindFilterName(k), search, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0));
    }

    /// <summary>Puts <paramref name="tiles"/> in the library's sort order: as they come, most recently used first, or by name; ties keep the order they came in.</summary>
    private IEnumerable<CrosshairTileViewModel> Sorted(IEnumerable<CrosshairTileViewModel> tiles)
    {
        // Each tile is paired with the position it arrived in, so the ThenBy on Index keeps the
        // incoming order among equal keys; for example, two never-used tiles stay in the order
        // they came.
        List<(CrosshairTileViewModel Tile, int Index)> indexed = [.. tiles.Select((t, i) => (t, i))];
        List<string> recent = [.. Current.Recent];
        return Current.LibrarySort switch
        {
            CrosshairSort.RecentlyUsed => indexed
                .OrderBy(x =>
                {
                    int at = recent.IndexOf(x.Tile.Id);
                    // A tile that is not in Recent sorts after every used one. With Recent = [b,
                    // a], b goes first, then a, then the unused tiles in their incoming order.
                    return at < 0 ? int.MaxValue : at;
                })
                .ThenBy(x => x.Index)
                .Select(x => x.Tile),
            CrosshairSort.Name => indexed
                .OrderBy(x => x.Tile.Name, StringComparer.Create(CultureInfo.CurrentCulture, true))
                .ThenBy(x => x.Index)
                .Select(x => x.Tile),
            _ => indexed.Select(x => x.Tile),
        };
    }

    /// <summary>Whether the crosshair <paramref name="id"/> is starred.</summary>
    public bool IsFavourite(string id) => Current.Favourites.Contains(id);

    /// <summary>Stars or un-stars <paramref name="tile"/>, and refreshes what the tile shows.</summary>
    public void ToggleFavourite(CrosshairTileViewModel tile)
    {
        ArgumentNullException.ThrowIfNull(tile);
        bool on = !IsFavourite(tile.Id);
        // The new list is chosen before the save from the current star. Un-starring removes every
        // copy of the id, and starring only adds when IsFavourite was false, so no duplicate is
        // added.
        Save(l => l with { Favourites = on ? [.. l.Favourites, tile.Id]
                                           : [.. l.Favourites.Where(id => id != tile.Id)] });
        tile.RefreshLibrary();
        // On the Favourites filter the tile just stopped belonging: take it out.
        if (_filter == "favourites") RefreshLibraryView();
    }

    /// <summary><paramref name="recent"/> with <paramref name="id"/> moved to the front, twelve at most.</summary>
    private static IReadOnlyList<string> UsedNow(IReadOnlyList<string> recent, string id) => [id, .. recent.Where(r => r != id).Take(11)];

    /// <summary>Saves a copy of <paramref name="tile"/> as <c>"<i>name</i> (copy)"</c>; a locked tile shows the upgrade offer instead.</summary>
    public void Duplicate(CrosshairTileViewModel tile)
    {
        ArgumentNullException.ThrowIfNull(tile);
        if (tile.IsLocked) { ShowUpgrade(); return; }
        // A copy of one of the user's own crosshairs passes its id, while a shipped one passes
        // null. AddShared may change the name, so the message uses the name it returns.
        string name = AddShared([new SharedCrosshair(Loc.T($"{tile.Name} (copy)"), tile.Design)], tile.IsOwn ? tile.Id : null).Single().Item1;
        Say(Loc.T($"Made a copy: {name}."));
    }

    /// <summary>
    /// The task is not awaited here, because the interface method returns void.
    /// </summary>
    void ICrosshairLibrary.Delete(CrosshairTileViewModel tile) => DeleteTileAsync(tile);

    /// <summary>One menu item's job: asks, then removes one of the user's own crosshairs.</summary>
    private async Task DeleteTileAsync(CrosshairTileViewModel tile)
    {
        // Saved.Contains is checked again after the confirmation, because the tile may have been
        // removed while the dialog was open.
        if (tile.IsOwn && await ConfirmDeleteAsync(tile) && Saved.Contains(tile))
        {
            DeleteSaved(tile);
        }
    }

    /// <summary>Removes <paramref name="saved"/> at <paramref name="index"/>, and remembers its star, folders and shortcuts for <see cref="UndoDelete"/>.</summary>
    private void ForgetDeleted(SavedCrosshair saved, int index)
    {
        List<string> inFolders = [.. Current.Folders.Where(f => f.Items.Contains(saved.Id)).Select(f => f.Id)];
        // Each entry keeps its slot index, so the undo can put the shortcut back into the same
        // slot.
        List<(int, CrosshairShortcut)> keys = [.. Current.Shortcuts.Select((to, slot) => (slot, to)).Where(e => e.to.Crosshair == saved.Id)];
        // Only the last delete is remembered. A second delete replaces it, so only the most recent
        // one can be undone.
        _lastDeleted = (saved, index, IsFavourite(saved.Id), inFolders, keys);
        Save(l => l with { Saved = RemoveAt(l.Saved, index), Folders = [.. l.Folders.Select(f => f with { Items = [.. f.Items.Where(id => id != saved.Id)] })],
            Shortcuts = [.. l.Shortcuts.Select(to => to.Crosshair == saved.Id ? new CrosshairShortcut(null!) : to)] });
        // Its keys go too, each slot left empty: a shortcut to a mark no one can open any more would
        // just say "unknown" (the undo puts it back into the same slot).
        if (keys.Count > 0) ShortcutsChanged();
        Say(Loc.T($"Deleted {saved.Name}."), true);
    }

    /// <summary>Brings back whatever <see cref="ForgetDeleted"/> just removed: its slot, its folders, its shortcuts and (when it had one) the favourite star.</summary>
    [RelayCommand]
    private void UndoDelete()
    {
        if (_lastDeleted is not { } last) return;
        // The record is cleared before anything is restored, so the same delete cannot be undone
        // twice.
        _lastDeleted = null;
        OnPropertyChanged(nameof(CanUndoDelete));
        // If the crosshair is already back, Current is left untouched, because re-inserting it
        // would add a duplicate.
        if (Current.Saved.Any(s => s.Id == last.Saved.Id)) return; // already back: nothing to undo
        // The index is clamped because Saved may have shrunk since the delete. If 3 items remain
        // and the old index was 5, it goes in at 3, the end.
        int index = Math.Clamp(last.Index, 0, Saved.Count);
        Save(l => l with
        {
            Saved = Insert(l.Saved, index, last.Saved),
            Favourites = last.Favourite && !l.Favourites.Contains(last.Saved.Id) ? [.. l.Favourites, last.Saved.Id] : l.Favourites,
            Folders = [.. l.Folders.Select(f => last.InFolders.Contains(f.Id) && !f.Items.Contains(last.Saved.Id) ? f with { Items = [.. f.Items, last.Saved.Id] } : f)],
            Shortcuts = [.. l.Shortcuts.Select((to, slot) => to.Crosshair == null && last.Keys.Any(k => k.Slot == slot) ? last.Keys.First(k => k.Slot == slot).To : to)],
        });
        Saved.Insert(index, SavedTile(last.Saved));
        // The star alone would be half a delete brought back; a shortcut too, when the crosshair had one.
        if (last.Keys.Count > 0) ShortcutsChanged();
        OnPropertyChanged(nameof(HasSaved));
        Say(Loc.T($"{last.Saved.Name} is back."));
    }

    /// <summary>Whether there is a delete for <see cref="UndoDelete"/> to bring back.</summary>
    public bool CanUndoDelete => _lastDeleted is not null;

    private static IReadOnlyList<T> Insert<T>(IReadOnlyList<T> list, int index, T item) => [.. list.Take(index), item, .. list.Skip(index)];

    private static IReadOnlyList<T> RemoveAt<T>(IReadOnlyList<T> list, int index) => [.. list.Where((_, i) => i != index)];

    /// <summary>Every folder, for <paramref name="tile"/>'s <c>Add to</c> sub-menu, with a check where it's in; none without folders.</summary>
    public IReadOnlyList<CrosshairFolderChoice> FolderChoices(CrosshairTileViewModel tile)
    {
        ArgumentNullException.ThrowIfNull(tile);
        // Without folder access the sub-menu is empty rather than offering folders that
        // ToggleFolder would refuse.
        if (!CanUseFolders) return [];
        List<CrosshairFolderChoice> choices = [];
        choices.AddRange(Current.Folders.Select(f => new CrosshairFolderChoice(f.Id, f.Name, f.Items.Contains(tile.Id), id => ToggleFolder(tile, id))));
        return choices;
    }

    /// <summary>Puts <paramref name="tile"/> in folder <paramref name="folderId"/>, or takes it back out again.</summary>
    private void ToggleFolder(CrosshairTileViewModel tile, string folderId)
    {
        // The folder is looked up again when the item is picked, because it may have been deleted
        // after the menu was built.
        if (!CanUseFolders || Current.Folders.FirstOrDefault(f => f.Id == folderId) is not { } folder) return;
        bool inIt = folder.Items.Contains(tile.Id);
        // The save adds or removes the id based on the latest Items, while the message uses inIt
        // from before.
        Save(l => l with { Folders = [.. l.Folders.Select(f => f.Id == folderId ? f with { Items = f.Items.Contains(tile.Id) ? [.. f.Items.Where(id => id != tile.Id)] : [.. f.Items, tile.Id] } : f)] });
        Say(inIt ? Loc.T($"Took {tile.Name} out of {folder.Name}.")
                 : Loc.T($"Added {tile.Name} to {folder.Name}."));
        RefreshFolders();
    }

    /// <summary>Names a brand-new, empty folder.</summary>
    [RelayCommand]
    private void StartNewFolder() => StartNaming(null, null);

    /// <summary><b>To a new folder</b>: names it and puts <paramref name="tile"/> in it already.</summary>
    public void NewFolderWith(CrosshairTileViewModel tile)
    {
        ArgumentNullException.ThrowIfNull(tile);
        StartNaming(null, tile.Id);
    }

    /// <summary>Renames the selected folder (<see cref="StartNaming"/> without a new folder to put a mark in).</summary>
    [RelayCommand]
    private void RenameFolder()
    {
        if (SelectedFolder is { } folder) StartNaming(folder, null);
    }

    /// <summary>Shows the folder name box: a new folder (holding <paramref name="withCrosshair"/>, if any), or the rename of <paramref name="renaming"/>.</summary>
    private void StartNaming(CrosshairFolder? renaming, string? withCrosshair)
    {
        if (!CanUseFolders) { ShowUpgrade(); return; }
        // The limit of 30 only applies to new folders, so renaming still works at the limit.
        if (renaming is null && Current.Folders.Count >= CrosshairFolder.MaxFolders)
        {
            Fail(Loc.T($"That's the most folders ({30.ToString(CultureInfo.CurrentCulture)}). Delete one to make another."));
            return;
        }
        _renamingFolder = renaming?.Id;
        _newFolderFor = withCrosshair;
        // The default name uses NextFolderNumber, so it doesn't repeat a number an existing id
        // already has.
        FolderNameText = renaming?.Name ?? Loc.T($"Folder {NextFolderNumber.ToString(CultureInfo.CurrentCulture)}");
        IsPastingCode = false;       // mutually exclusive with the paste box
        IsNamingFolder = true;
    }

    /// <summary><c>Folder 1</c>, <c>Folder 2</c>…: one past the highest number any folder already uses.</summary>
    private int NextFolderNumber => Current.Folders
        .Select(f => int.TryParse(f.Id.AsSpan(FolderPrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out int n) ? n : 0)
        .DefaultIfEmpty()
        .Max() + 1;
}
