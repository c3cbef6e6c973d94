/*
 * Supplies a fixed list of zoom factors and PNG byte lookup by id for the crosshair view model.
 */
using GarteVia.Core;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

public sealed partial class CrosshairViewModel : PageViewModel, ICrosshairLibrary
{
    public static IReadOnlyList<int> ZoomSteps { get; } = [1, 2, 3, 4, 6, 8, 12, 16];

    /// <summary>
    /// Yields null rather than throwing when Images is null.
    /// </summary>
    private byte[]? ReadImagePng(string id) => Images?.ReadPng(id);
}
