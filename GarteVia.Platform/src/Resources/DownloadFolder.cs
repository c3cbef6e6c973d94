using System.Runtime.InteropServices;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Resources;

namespace GarteVia.Platform.Resources;

/// <summary>
/// The account's Downloads folder. None while the app runs as another account than the one
/// signed in, whose Downloads the person would look in.
/// </summary>
public sealed partial class DownloadFolder(bool userMismatch) : IDownloadFolder
{
    private static readonly Guid Downloads = new("374de290-123f-4565-9164-39c4925e467b");

    [LibraryImport("shell32.dll")]
    private static partial int SHGetKnownFolderPath(in Guid folder, uint flags, nint token, out nint path);

    public WinPath? Folder => !userMismatch && Find() is { } found && WinPath.TryParse(found, out var path) ? path : null;

    public bool Exists(WinPath file) => File.Exists(file.Value);

    public void Delete(WinPath file)
    {
        if (File.Exists(file.Value)) File.Delete(file.Value);
    }

    /// <summary>This account's Downloads folder, or null when Windows doesn't know one.</summary>
    internal static string? Find()
    {
        var result = SHGetKnownFolderPath(Downloads, 0, 0, out var path);
        // The buffer is freed even when the call fails.
        try { return result == 0 ? Marshal.PtrToStringUni(path) : null; }
        finally { Marshal.FreeCoTaskMem(path); }
    }
}
