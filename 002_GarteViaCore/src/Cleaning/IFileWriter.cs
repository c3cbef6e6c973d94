using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Cleaning;

/// <summary>Deletes files for the cleaner.</summary>
public interface IFileWriter
{
}
