using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Cleaning;

/// <summary>One file or folder as the cleaner sees it.</summary>
/// <param name="Length">The file's size in bytes; 0 for a folder.</param>
/// <param name="IsReparsePoint">A junction or symbolic link, which can point anywhere.</param>
public sealed record FsEntry(WinPath Path, FsEntryKind Kind, long Length, DateTimeOffset LastWriteUtc, bool IsReparsePoint);
