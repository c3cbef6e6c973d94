using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarteVia.Core.Crosshair;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using GarteVia.Core.Monitoring;
using GarteVia.Presentation.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>The crosshair overlay: which one, how big, the thickness of the
/// crosshair, and where on the
/// screen it sits.</summary>
public sealed partial class CrosshairViewModel : PageViewModel, ICrosshairLibrary
{
	// ---- Folders

	[RelayCommand]
	private void SaveFolderName()
	{
		if (!IsNamingFolder || !CanUseFolders) return;
		string name = FolderNameText.Trim();
		if (name.Length == 0) { Fail(Loc.T("Give the folder a name.")); return; }

		name = CrosshairShare.CleanName(name);
		string? renaming = _renamingFolder;
		if (renaming is not null)
		{
			Save(current => current with
			{
				Folders = [.. current.Folders.Select(folder => folder.Id == renaming
					? folder with { Name = name } : folder)],
			});
			Say(Loc.T($"Renamed the folder {name}."));
		}
		else
		{
			// The new id is built with the invariant culture, so it reads the same on every
			// machine.
			var folder = new CrosshairFolder(string.Create(CultureInfo.InvariantCulture, $"{FolderPrefix}{NextFolderNumber}"), name,
				_newFolderFor is null ? [] : [_newFolderFor]);
			Save(current => current with { Folders = [.. current.Folders, folder] });
			if (_newFolderFor is not null)
				Say(Loc.T($"Made the folder {name} with {Tiles.First(tile => tile.Id == _newFolderFor).Name} in it."));
			else
			{
				// A new empty folder is opened straight away, so the user sees where crosshairs
				// will go.
				_filter = "folder:" + folder.Id;
				Say(Loc.T($"Made the folder {name}. Add crosshairs with their ⋯ menu › Add to folder."));
			}
		}
		IsNamingFolder = false;
		// Both modes are cleared together, so the next naming starts as a plain new folder.
		_renamingFolder = _newFolderFor = null;
		RefreshFolders();
	}

	[RelayCommand]
	private void CancelFolderName() => IsNamingFolder = false;

	[RelayCommand]
	private void DeleteFolder()
	{
		if (!CanUseFolders || SelectedFolder is not { } folder) return;
		Save(current => current with
		{
			Folders = [.. current.Folders.Where(f => f.Id != folder.Id)],
		});
		// The view goes back to all crosshairs, since the folder it showed is gone. The crosshairs
		// themselves are kept.
		_filter = "all";
		Say(Loc.T($"Deleted the folder {folder.Name}. The crosshairs in it are still here."));
		RefreshFolders();
	}

	private void RefreshFolders()
	{
		foreach (var tile in Tiles) tile.RefreshLibrary();
		RefreshLibraryView();
	}

	// ---- The small actions on a crosshair

	public void ShowUpgrade() => Lock.ShowUpgradeCommand.Execute(null);

	public void CopyCode(CrosshairTileViewModel tile)
	{
		ArgumentNullException.ThrowIfNull(tile);
		// Locked crosshairs cannot be shared and open the upgrade prompt instead.
		if (tile.IsLocked) { ShowUpgrade(); return; }
		string? code = CrosshairShare.ToCode(tile.Name, tile.Design, id => Images?.ReadPng(id), out string why);

		if (code is null) { Fail(why); return; }
		// Only a true result counts as copied. A missing shell and a failed copy both show the
		// busy message.
		if (Shell?.CopyText(code) == true) Say(Loc.T($"Copied the code for {tile.Name}. Anyone with Combo's Tweaks can add it with Paste code."));
		else Fail(Loc.T("The clipboard is busy. Try Copy code again in a moment."));
	}

	public async Task ExportAsync(CrosshairTileViewModel tile)
	{
		ArgumentNullException.ThrowIfNull(tile);
		if (tile.IsLocked) { ShowUpgrade(); return; }
		await ExportAsync([(tile.Name, tile.Design)], tile.Name);
	}

	/// <summary>Saves <paramref name="crosshairs"/> as one crosshair file, to where the player picks.</summary>
	private async Task ExportAsync(IEnumerable<(string Name, CrosshairDesign Design)> crosshairs, string name)
	{
		if (Saver is null) return;
		string? path;
		try { path = await Saver.SaveTextAsync($"{name}.{CrosshairShare.FileExtension}", FileFilter, CrosshairShare.ToFile(crosshairs, ReadImagePng)); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Fail(Loc.T($"{name} couldn't be exported: {ex.Message}")); return; }
		if (path is not null) Say(Loc.T($"Exported {name} to {path}."));
	}

	[RelayCommand(CanExecute = nameof(CanExportMine))]
	private Task ExportMineAsync()
	{
		var all = new List<(string Name, CrosshairDesign Design)>();
		all.AddRange(Current.Saved.Select(s => (s.Name, s.Design)));
		return ExportAsync(all, Loc.T("My crosshairs"));
	}

	private bool CanExportMine() => Saver is not null && Current.Saved.Count > 0;

	private static string FileFilter => Loc.T("Combo Crosshair files") + " (*.ctcrosshair)|*.ctcrosshair";

	[RelayCommand(CanExecute = nameof(CanImport))]
	private async Task ImportFileAsync()
	{
		if (!CanImport()) return;
		LibraryError = null;
		PickedFile? file = await Files!.PickFileAsync(
			Loc.T("Import crosshairs"), FileFilter, 8388608L);
		if (file is null) return;
		if (file.TooBig || file.Content is null)
		{
			Fail(Loc.T("That file is too big to be a crosshair file."));
			return;
		}

		string? error = null;
		var images = Images;
		// The file is read off the UI thread. Images is copied into a local first so the
		// background work uses the value from the time of the call.
		var shared = await Task.Run(() => CrosshairShare.ReadFile(file.Name, file.Content, KeepImage(images), out error));
		if (shared is null) { Fail(error); return; }
		SayAdded(AddShared(shared, after: null));
	}

	private void SayAdded(List<(string Name, string Requested)> added)
	{
		int total = added.Count;
		// A crosshair counts as renamed when UniqueName had to change the name it asked for.
		int renamed = added.Count(item => item.Name != item.Requested);
		// A single add gets its own message naming the crosshair; more than one is counted.
		if (total == 1)
		{
			var (name, asked) = added[0];
			Say(name != asked
				? Loc.T($"Added it to My crosshairs as {name}: you already have a {asked}, and it stays as it is.")
				: Loc.T($"Added {name} to My crosshairs."));
			return;
		}
		string result = Loc.T(total, $"Added {total} crosshair to My crosshairs.", $"Added {total} crosshairs to My crosshairs.");
		Say(renamed == 0 ? result
			: result + " " + Loc.T(renamed, $"{renamed} got a new name, so the one you already had keeps its own.", $"{renamed} got new names, so the ones you already had keep theirs."));
	}

	private bool CanImport() => Files is not null;

	/// <summary>
	/// When there is no image store, every picture is refused with a message instead of failing the
	/// whole import.
	/// </summary>
	private static Func<byte[], CrosshairImageImport> KeepImage(CrosshairImageStore? images)
		=> png => images?.Import(png)
			?? CrosshairImageImport.Refused(Loc.T("Pictures can't be added on this PC."));

	[RelayCommand]
	private void TogglePasteCode()
	{
		IsPastingCode = !IsPastingCode;
		IsNamingFolder = false;
		LibraryError = null;
	}

	[RelayCommand]
	private void AddFromCode()
	{
		SharedCrosshair? shared = CrosshairShare.ReadCode(PastedCode, KeepImage(Images), out string error);
		if (shared is null) { Fail(error); return; }
		var added = AddShared([shared], after: null);
		PastedCode = string.Empty;
		IsPastingCode = false;
		SayAdded(added);
	}

	/// <returns>All of them, named: each as <c>(the name it went in under, the name
	/// that was asked for)</c>, so a renamed one can be told apart from a plain add
	/// and counted as such.</returns>
	private List<(string Name, string Requested)> AddShared(
		IReadOnlyList<SharedCrosshair> shared, string? after)
	{
		// Adding shifts the list, so a remembered delete can no longer be put back where it was.
		ForgetUndoDelete();
		var renamed = new List<(string Name, string Requested)>();
		// Batching stays set while crosshairs are added one by one and is cleared in finally, so
		// even a throwing add leaves it off. The view is refreshed once afterwards instead of
		// after every add.
		_batching = true;
		try
		{
			foreach (SharedCrosshair one in shared)
			{
				int number = NextNumber;
				string id = CrosshairIds.Make(number);
				string name = UniqueName(one.Name, null);
				SavedCrosshair saved = new(id, name, one.Design.Clamped());
				// A missing or null anchor appends at the end.
				int found = after is not null
					? Current.Saved.ToList().FindIndex(s => s.Id == after)
					: -1;
				int at = found >= 0 ? found + 1 : Current.Saved.Count;
				int added = at;
				// The insert goes through a captured copy of the index so the lambda does not
				// depend on the loop variable after this step. Example: with three saved
				// crosshairs and after pointing at the second one, at is 2 and the new one becomes
				// the third.
				Save(current => current with { Saved = [.. current.Saved.Take(added), saved, .. current.Saved.Skip(added)] });
				Saved.Insert(at, SavedTile(saved));
				// Each later crosshair goes in right after the one just added, so a batch keeps
				// its order as one run. Example: adding A, B and C after X gives X, A, B, C.
				after = id;

				renamed.Add((name, one.Name));
			}
		}
		finally
		{
			_batching = false;
		}
		RefreshLibraryView();
		OnPropertyChanged(nameof(HasSaved));
		ExportMineCommand.NotifyCanExecuteChanged();
		return renamed;
	}

	/// <summary>Drops the remembered delete, so it can no longer be undone.</summary>
	private void ForgetUndoDelete()
	{
		if (_lastDeleted is null) return;
		_lastDeleted = null;
		LibraryMessage = null;
		OnPropertyChanged(nameof(CanUndoDelete));
	}

	/// <summary>Shows a message about the library. Unless it can be undone, the
	/// last delete is forgotten.</summary>
	private void Say(string message, bool canUndo = false)
	{
		// Any message except an undo offer ends the chance to undo the last delete.
		if (!canUndo)
		{
			_lastDeleted = null;
		}
		LibraryError = null;
		LibraryMessage = message;
		OnPropertyChanged(nameof(CanUndoDelete));
	}

	/// <summary>
	/// An error replaces the message but leaves the remembered delete as it is.
	/// </summary>
	private void Fail(string error)
	{
		LibraryMessage = null;
		LibraryError = error;
	}

	[RelayCommand]
	private void CloseLibraryMessage()
	{
		LibraryMessage = null;
		LibraryError = null;
		_lastDeleted = null;
		OnPropertyChanged(nameof(CanUndoDelete));
	}

	// ---- Helper positions

	/// <summary>No more than twelve saved offsets.</summary>
	public bool CanSavePosition => Current.Positions.Count < CrosshairSettings.MaxPositions && !IsNamingPosition;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(CanSavePosition))]
	public partial bool IsNamingPosition { get; private set; }

	[ObservableProperty]
	public partial string PositionNameText { get; set; } = "";

	[ObservableProperty]
	public partial string? PositionMessage { get; private set; }

	private void RebuildPositionChips()
	{
		PositionChips.Clear();
		PositionChips.Add(new CrosshairPositionChip(Loc.T("Centre"), 0, 0, isCentre: true));
		foreach (CrosshairPosition position in Current.Positions)
			PositionChips.Add(new CrosshairPositionChip(position.Name, position.X, position.Y, false));

		RefreshCurrentPosition();
		OnPropertyChanged(nameof(CanSavePosition));
	}

	/// <summary>Marks the chip the shown offsets are at.</summary>
	private void RefreshCurrentPosition()
	{
		// Centre is first, so it is the one marked at 0,0. Otherwise only the first chip at these
		// offsets is marked.
		CrosshairPositionChip? at = PositionChips.FirstOrDefault(c =>
			c.X == Current.OffsetX && c.Y == Current.OffsetY);
		foreach (CrosshairPositionChip chip in PositionChips)
			chip.IsCurrent = ReferenceEquals(chip, at);
	}

	[RelayCommand]
	private void UsePosition(CrosshairPositionChip? chip)
	{
		if (chip is null) return;
		PositionMessage = null;
		MoveTo(chip.X, chip.Y);
	}

	[RelayCommand]
	private void StartSavePosition()
	{
		if (!CanSavePosition) return;
		PositionMessage = null;
		PositionNameText = Loc.T($"Position {(Current.Positions.Count + 1).ToString(CultureInfo.CurrentCulture)}");
		IsNamingPosition = true;
	}

	[RelayCommand]
	private void CancelPositionName() => IsNamingPosition = false;

	[RelayCommand]
	private void SavePositionName()
	{
		if (!IsNamingPosition) return;

		string name = PositionNameText.Trim();
		if (name.Length == 0) { PositionMessage = Loc.T("Give it a name first."); return; }
		// Names are cut to 30 characters, and trailing spaces left by the cut are trimmed.
		if (name.Length > CrosshairPosition.MaxName) name = name[..CrosshairPosition.MaxName].TrimEnd();

		int x = Current.OffsetX, y = Current.OffsetY;
		CrosshairPosition? same = Current.Positions.FirstOrDefault(p => p.X == x && p.Y == y);

		// Centre is built into the chips at 0,0 and cannot be saved as a position of its own.
		if (same is null && x == 0 && y == 0) { PositionMessage = Loc.T("It's in the centre now: Centre is always there. Move it first, then save."); return; }

		if (same is null)
		{
			CrosshairPosition? taken = Current.Positions.FirstOrDefault(p => p.X == x && p.Y == y);
			if (taken is not null) { PositionMessage = Loc.T($"This place is already saved as {taken.Name}."); return; }
		}

		IsNamingPosition = false;
		// Saving at a place that is already saved replaces that entry under the new name and moves
		// it to the end.
		if (same is not null)
		{
			Save(current => current with
			{
				Positions = [.. current.Positions.Where(p => !(p.X == x && p.Y == y)), new CrosshairPosition(name, x, y)],
			});
			PositionMessage = Loc.T($"{same.Name} is here now.");
		}
		else
		{
			Save(current => current with
			{
				Positions = [.. current.Positions, new CrosshairPosition(name, x, y)],
			});
			PositionMessage = Loc.T($"Saved {name}.");
		}
		RebuildPositionChips();
	}

	[RelayCommand]
	private void DeletePosition(CrosshairPositionChip? chip)
	{
		if (chip is null || chip.IsCentre) return;
		// Chip 0 is always Centre, so a chip's place in the saved positions is one less than its
		// place among the chips.
		int index = PositionChips.IndexOf(chip) - 1;
		// A chip no longer in the list gives -1 and is ignored, as is an index past the end.
		if (index < 0 || index >= Current.Positions.Count) return;

		Save(current => current with
		{
			Positions = [.. current.Positions.Where((_, i) => i != index)],
		});
		PositionMessage = Loc.T($"Deleted {chip.Name}. The crosshair stays where it is.");
		RebuildPositionChips();
	}

	// ---- Switching between the menus and racing

	/// <summary>The games' own goings on: what is running, and the crosshair
	/// saved for each game.</summary>
	public IGameActivity? Games
	{
		get => _games;
		init
		{
			_games = value;
			if (value is not null)
			{
				// The context is captured here because Changed may be raised on another thread.
				// GameChanged is then posted back to this one.
				_ui = SynchronizationContext.Current;
				_activeGame = Program(value.RunningGame);
				// An override left from last time is only good for the game it
				// was for; any other and what gets drawn is whatever is running.
				SetOverride(string.Equals(Current.OverrideFor, _activeGame,
						StringComparison.OrdinalIgnoreCase)
					? _activeGame : null);
				value.Changed += (_, _) => OnUi(GameChanged);
				RefreshSelection();
				RefreshProfileRows();
			}
		}
	}

	public Func<IReadOnlyList<CrosshairGameChoice>>? InstalledGames { get; init; }

	/// <summary>Runs the work on the thread the page was set up on, or straight
	/// away when there is none or it is already there.</summary>
	private void OnUi(Action action)
	{
		// When no context was captured, or this is already the captured thread, the work runs
		// inline, so it is never queued needlessly.
		if (_ui is null || SynchronizationContext.Current == _ui) { action(); return; }
		_ui.Post(_ => action(), null);
	}

	private static string? Program(string? running)
		=> running is null ? null : GamePrograms.Canonical(DrsTarget.FileNameOf(running));

	private void GameChanged()
	{
		string? game = Program(_games?.RunningGame);
		// The comparison ignores case, so the same program reported with different letter case
		// causes no switch.
		if (string.Equals(game, _activeGame, StringComparison.OrdinalIgnoreCase)) return;
		// Noted before switching, to tell whether the shown crosshair changes.
		CrosshairDesign shown = ShownDesign;
		_activeGame = game;
		// A new game never keeps the override from the old one.
		SetOverride(null);
		ProfilesChanged(ShownDesign != shown);
	}

	/// <summary>Remembers which program the single crosshair is shown for instead
	/// of its profile, and saves it when it changes.</summary>
	private void SetOverride(string? game)
	{
		// The value is normalised first, so the saved setting is only written when it really
		// differs.
		game = CrosshairSettings.ProgramNameOrNull(game);
		_overrideFor = game;
		if (!string.Equals(Current.OverrideFor, game, StringComparison.Ordinal))
			Save(current => current with { OverrideFor = game });
	}

	/// <summary>The profile for the running game, or <c>null</c> when auto-switching
	/// is off, no game is running, or that game has none. The crosshair it names is
	/// looked up in <see cref="ProfileTile"/>.</summary>
	private CrosshairGameProfile? ActiveProfile
	{
		get
		{
			if (!Current.AutoSwitch) return null;
			return CrosshairGameProfiles.For(Current.GameProfiles, _activeGame);
		}
	}

	/// <summary>The tile for the active profile, or <c>null</c> when there is none,
	/// its crosshair is gone, or the tile is locked.</summary>
	private CrosshairTileViewModel? ProfileTile
	{
		get
		{
			CrosshairGameProfile? profile = ActiveProfile;
			if (profile is null) return null;
			// A locked tile is skipped, so a profile pointing at it falls back to the single
			// crosshair.
			return Tiles.FirstOrDefault(tile => tile.Id == profile.Crosshair && !tile.IsLocked);
		}
	}

	/// <summary>True when the single crosshair is shown for the running game
	/// instead of its profile.</summary>
	public bool IsOverridden =>
		ActiveProfile is not null && _overrideFor is not null
		&& string.Equals(_overrideFor, _activeGame, StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// A profile is used only when its tile exists and the user has not overridden it for this
	/// game.
	/// </summary>
	public bool IsProfileInUse => ProfileTile is not null && !IsOverridden;

	/// <summary>What to draw now: the active profile's crosshair, or the single one
	/// when none applies.</summary>
	public CrosshairDesign ShownDesign => IsProfileInUse ? ProfileTile!.Design : Design;
}
