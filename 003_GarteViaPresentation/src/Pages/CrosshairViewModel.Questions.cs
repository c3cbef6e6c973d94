using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarteVia.Core.Monitoring;
using GarteVia.Presentation.Services;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using GarteVia.Core.Crosshair;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// The crosshair page's own questions and program picker, built from <c>CrosshairViewModel.13.cs</c>, which comes from
/// another revision of this page and is left out of the build.
/// </summary>
public sealed partial class CrosshairViewModel
{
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

    /// <summary>Asks before the Designer's unsaved changes are left behind; true when there are none or no dialog to ask with.</summary>
    private async Task<bool> ConfirmLeaveAsync()
    {
        if (!HasUnsavedChanges || Dialogs == null) return true;
        var outcome = await Dialogs.ShowAsync(new DialogModel(
            Loc.T("Leave your changes?"),
            Loc.T($"{EditName} has changes you haven't saved. They're lost if you go on."),
            [], Loc.T("Leave them"), null, Loc.T("Keep editing")),
            CancellationToken.None);
        return outcome.Button == DialogButton.Primary;
    }
}
