using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Cleaning;

/// <summary>Reads the file system for the cleaner.</summary>
public interface IFileReader
{
    /// <summary>What is at <paramref name="path"/>; null when nothing is.</summary>
    FsEntry? GetEntry(WinPath path);

    /// <summary>The entries directly inside <paramref name="folder"/>, links not followed.</summary>
    /// <exception cref="IOException">The folder is missing or can't be read.</exception>
    /// <exception cref="UnauthorizedAccessException">The folder may not be read.</exception>
    IReadOnlyList<FsEntry> ListChildren(WinPath folder);
}
