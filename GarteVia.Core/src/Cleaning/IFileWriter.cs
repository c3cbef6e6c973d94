using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Cleaning;

/// <summary>Deletes files for the cleaner.</summary>
public interface IFileWriter
{
    /// <summary>Deletes one file.</summary>
    /// <exception cref="IOException">The file is in use.</exception>
    /// <exception cref="UnauthorizedAccessException">The file may not be deleted.</exception>
    void DeleteFile(WinPath path);

    /// <summary>Deletes a folder that is empty.</summary>
    /// <exception cref="IOException">The folder is not empty or is in use.</exception>
    /// <exception cref="UnauthorizedAccessException">The folder may not be deleted.</exception>
    void DeleteFolder(WinPath path);
}
