using GarteVia.Core.Abstractions;
using GarteVia.Core.Cleaning;

namespace GarteVia.Platform.Files;

/// <summary>The disk as the cleaner reads and empties it. Links are reported, never followed.</summary>
public sealed class CleanerFileSystem : IFileReader, IFileWriter
{
    public FsEntry? GetEntry(WinPath path)
    {
        FileSystemInfo info = Directory.Exists(path.Value) ? new DirectoryInfo(path.Value) : new FileInfo(path.Value);
        return info.Exists ? Entry(info) : null;
    }

    public IReadOnlyList<FsEntry> ListChildren(WinPath folder) =>
        [.. new DirectoryInfo(folder.Value).EnumerateFileSystemInfos().Select(Entry)];

    public void DeleteFile(WinPath path)
    {
        // A read-only file would refuse deletion, so the flag is cleared first.
        var attributes = File.GetAttributes(path.Value);
        if (attributes.HasFlag(FileAttributes.ReadOnly)) File.SetAttributes(path.Value, attributes & ~FileAttributes.ReadOnly);
        File.Delete(path.Value);
    }

    public void DeleteFolder(WinPath path) => Directory.Delete(path.Value, recursive: false);

    private static FsEntry Entry(FileSystemInfo info) => new(
        WinPath.Parse(info.FullName),
        info is DirectoryInfo ? FsEntryKind.Directory : FsEntryKind.File,
        info is FileInfo file ? file.Length : 0,
        new DateTimeOffset(info.LastWriteTimeUtc),
        info.Attributes.HasFlag(FileAttributes.ReparsePoint));
}
