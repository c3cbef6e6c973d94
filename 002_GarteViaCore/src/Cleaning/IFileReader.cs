using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Cleaning;

/// <summary>Reads the file system for the cleaner.</summary>
public interface IFileReader
{
}
