namespace GarteVia.Core.Crosshair;

/// <summary>
/// One of the user's folders for the library - a name and the crosshairs in it, in order.
/// </summary>
public sealed record CrosshairFolder(string Id, string Name, IReadOnlyList<string> Items)
{
    /// <summary>The longest a folder name can be.</summary>
    public const int MaxName = 40;

    /// <summary>How many folders there can be.</summary>
    public const int MaxFolders = 30;
}
