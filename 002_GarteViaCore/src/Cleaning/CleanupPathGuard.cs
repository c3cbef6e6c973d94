using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Cleaning;

/// <summary>Decides whether a folder may be cleaned at all.</summary>
public sealed class CleanupPathGuard(IFileReader files, IKnownFolders folders)
{
}
