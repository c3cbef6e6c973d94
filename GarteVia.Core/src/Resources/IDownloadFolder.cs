using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Resources;


/// <summary>Windows' Downloads folder.</summary>
public interface IDownloadFolder
{
    /// <summary>
    /// Null when the folder cannot be found.
    /// </summary>
    WinPath? Folder { get; }
    bool Exists(WinPath file);
    /// <remarks>No-op if the file is already gone.</remarks>
    void Delete(WinPath file);
}
