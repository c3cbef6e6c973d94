/*
 * Describes what a crosshair tile can ask of the user's saved crosshairs, from favouriting and
 * filing into folders to copying, exporting and deleting, plus a way to show the upgrade offer.
 */
namespace GarteVia.Presentation.Pages;

/// <summary>The user's crosshair library.</summary>
internal interface ICrosshairLibrary
{
    bool IsFavourite(string id);
    bool CanUseFolders { get; }
    IReadOnlyList<CrosshairFolderChoice> FolderChoices(CrosshairTileViewModel tile);
    void ToggleFavourite(CrosshairTileViewModel tile);
    void Duplicate(CrosshairTileViewModel tile);
    void CopyCode(CrosshairTileViewModel tile);
    Task ExportAsync(CrosshairTileViewModel tile);
    void Delete(CrosshairTileViewModel tile);
    void NewFolderWith(CrosshairTileViewModel tile);
    void ShowUpgrade();
}
