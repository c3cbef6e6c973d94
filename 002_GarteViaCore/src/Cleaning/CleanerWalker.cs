using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Cleaning;

/// <summary>Walks a folder for what may be deleted, and deletes it.</summary>
public sealed class CleanerWalker(IFileReader files, IFileWriter writer, TimeProvider time)
{
}
