using GarteVia.Core.Abstractions;
using GarteVia.Core.Cleaning;

namespace GarteVia.Tests.Fakes;

/// <summary>A file system in memory for the cleaner; a file listed in <see cref="InUse"/> can't be deleted.</summary>
public sealed class FakeFiles : IFileReader, IFileWriter
{
    private readonly Dictionary<WinPath, FsEntry> _entries = [];

    public HashSet<WinPath> InUse { get; } = [];

    public IEnumerable<WinPath> Paths => _entries.Keys;

    /// <summary>Adds a file (or a folder, or a link to one), with the folders above it.</summary>
    public void Add(string path, long length, DateTimeOffset lastWrite, FsEntryKind kind = FsEntryKind.File, bool link = false)
    {
        var at = WinPath.Parse(path);
        _entries[at] = new FsEntry(at, kind, length, lastWrite, link);
        for (var parent = at.Parent; parent is { } p && !_entries.ContainsKey(p); parent = p.Parent)
            _entries[p] = new FsEntry(p, FsEntryKind.Directory, 0, lastWrite, false);
    }

    public FsEntry? GetEntry(WinPath path) => _entries.GetValueOrDefault(path);

    public IReadOnlyList<FsEntry> ListChildren(WinPath folder) => _entries.ContainsKey(folder)
        ? [.. _entries.Values.Where(e => e.Path.Parent == folder)]
        : throw new DirectoryNotFoundException(folder.Value);

    public void DeleteFile(WinPath path)
    {
        if (InUse.Contains(path)) throw new IOException("In use.");
        _entries.Remove(path);
    }

    public void DeleteFolder(WinPath path)
    {
        if (ListChildren(path).Count > 0) throw new IOException("Not empty.");
        _entries.Remove(path);
    }
}
