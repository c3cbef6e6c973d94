namespace GarteVia.Core.Cleaning;

/// <summary>Whether an entry is a file or a folder.</summary>
public enum FsEntryKind
{
    File,
    Directory,
}
