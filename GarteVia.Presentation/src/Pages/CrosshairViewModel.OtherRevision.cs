using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarteVia.Core.Monitoring;
using GarteVia.Presentation.Services;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using GarteVia.Core.Crosshair;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// The Crosshairs tab: My crosshairs, their folders and the game profiles.
/// </summary>
public sealed partial class CrosshairViewModel : PageViewModel, ICrosshairLibrary
{
    /// <summary>
    /// Moves one of My crosshairs into a folder, or takes it back out when it's already there.
    /// </summary>
    public void AddToFolder(CrosshairTileViewModel tile, string folderId)
    {
        // Only tiles in LiveTiles are accepted; anything else throws before any change is
        // committed.
        if (!LiveTiles.Contains(tile)) throw new ArgumentException("Not one of My crosshairs.", nameof(tile));
        bool inIt = Current.Folders.Any(f => f.Id == folderId && f.Items.Contains(tile.Id));

        Commit(c => c with
        {
            Folders = Current.Folders.Select(f => f.Id != folderId ? f
                : f with { Items = inIt ? f.Items.Where(id => id != tile.Id).ToArray() : [..f.Items, tile.Id] }).ToArray(),
        });
        // In this branch the tile leaves the library first, then the page switches to the folder
        // and selects the tile there.
        if (!inIt)
        {
            RemovedFromLibrary(tile);
            activeFolderId = folderId;
            PageId = tile.Id;
            Select(tile);
            UpdatePageFlags();
        }
        Report(Loc.T(inIt ? "Put the crosshair back in My crosshairs." : "Sent it to the folder."));
    }

    /// <summary>Renames a folder and restyles the tile waiting on a new folder.</summary>
    public void RenameFolder(string id, string name)
    {
        // Surrounding spaces are dropped, and a blank or whitespace-only name commits nothing.
        name = name.Trim();
        if (name.Length == 0) return;
        Commit(c => c with
        {
            Folders = c.Folders.Select(f => f.Id != id ? f : f with { Name = name }).ToArray(),
        });
        // The tile waiting on a new folder is restyled so it shows the renamed folder; if no tile
        // matches, nothing happens.
        if (Tiles.FirstOrDefault(t => t.Id == _newFolderFor) is { } tile)
            RestyleCrosshair(tile);
    }

    /// <summary>Removes a folder; RestoreFolder puts it back.</summary>
    public void DeleteFolder(CrosshairFolder folder)
    {
        Commit(c => c with { Folders = c.Folders.Where(f => f.Id != folder.Id).ToArray() });
        // The active folder is cleared because it may be the one just removed.
        activeFolderId = null;
        UpdatePageFlags();
    }

    /// <summary>Puts a removed folder back at the end of the list, its crosshairs with it.</summary>
    public void RestoreFolder(CrosshairFolder folder)
    {
        // The folder is appended at the end, not at its old position.
        Commit(c => c with { Folders = [..c.Folders, folder] });
        UpdatePageFlags();
    }

    /// <summary>
    /// Asks the user for a program on their machine and offers its game in the profile
    /// control's pick list. A game that already has a profile is only reported.
    /// </summary>
    public async Task PickProfileProgramAsync()
    {
        // Without a file service there is no picker, so nothing happens.
        if (Files == null) return;
        var path = await Files.PickProgramAsync();
        // A cancelled pick returns null and changes nothing.
        if (path == null) return;
        // The file name is made canonical so profile lookup and the game choices compare the same
        // form.
        var program = GamePrograms.Canonical(DrsTarget.FileNameOf(path));
        if (CrosshairGameProfiles.For(Current.GameProfiles, program) is { } existing)
        {
            ProfileMessage = Loc.T($"{existing.Name} already has its own crosshair. Change it in the list.");
            return;
        }
        // Programs match case-insensitively; an unknown program gets a new choice named after it.
        var game = GameChoices.FirstOrDefault(g => g.Programs.Contains(program, StringComparer.OrdinalIgnoreCase))
            ?? new CrosshairGameChoice(CrosshairGameProfiles.NameOf(program), [program]);
        // A new choice goes to the top of the list so it is easy to see; an existing one keeps its
        // place.
        if (!GameChoices.Contains(game)) GameChoices.Insert(0, game);
        NewProfileGame = game;
    }

    /// <summary>Asks before a crosshair is deleted; true when there is no dialog to ask with.</summary>
    async Task<bool> ConfirmDeleteAsync(CrosshairTileViewModel tile)
    {
        // With no dialog service the delete goes ahead without asking.
        if (Dialogs == null) return true;
        var outcome = await Dialogs.ShowAsync(new DialogModel(
            Loc.T($"Delete {tile.Name}?"),
            Loc.T("It's taken out of My crosshairs, your favourites and your folders."),
            [new DialogSection(Loc.T("Before you delete it"),
                [Loc.T("Right after, Undo on the Crosshairs tab brings it back."), Loc.T("To keep a copy anyway, use Export to a file first.")],
                false)],
            Loc.T("Delete"), null, Loc.T("Cancel"), true, null, default, null, default, null, false, null, false),
            CancellationToken.None);
        // Only the primary Delete button confirms; Cancel or closing the dialog returns false.
        return outcome.Button == DialogButton.Primary;
    }
}
