using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarteVia.Presentation.Services;
using GarteVia.Core.Localization;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// The crosshair page's own questions, built from <c>CrosshairViewModel.OtherRevision.cs</c>, which comes from
/// another revision of this page and is left out of the build.
/// </summary>
public sealed partial class CrosshairViewModel
{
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
