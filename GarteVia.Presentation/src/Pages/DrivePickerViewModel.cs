namespace GarteVia.Presentation.Pages;

/// <summary>Feeds the shared drive picker for the page that has no drive tweaks of its own to anchor one.</summary>
public sealed class DrivePickerViewModel
{
    /// <summary>
    /// The picker needs no logic of its own. It only exposes the shared drives view model for
    /// binding.
    /// </summary>
    public DrivePickerViewModel(OptimiseDrivesViewModel drives)
    {
        Drives = drives;
    }

    public OptimiseDrivesViewModel Drives { get; }
}
