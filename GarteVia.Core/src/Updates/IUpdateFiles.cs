using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Updates;

/// <summary>
/// The file operations the updater needs.
/// </summary>
public interface IUpdateFiles
{
    /// <summary>
    /// The path of the exe now running, which the update replaces.
    /// </summary>
    WinPath RunningExe { get; }
    bool Exists(WinPath path);
    void Move(WinPath from, WinPath to);
    void Copy(WinPath from, WinPath to);
    /// <remarks>No-op when already gone.</remarks>
    void Delete(WinPath path);
    /// <summary>
    /// The length in bytes, checked against the manifest before the hash.
    /// </summary>
    long Length(WinPath path);
    /// <summary>
    /// The hash, compared with the one in the manifest.
    /// </summary>
    string Sha256(WinPath path);
    /// <returns>The file's product version, e.g. "1.8.0" from "1.8.0.0".</returns>
    string ProductVersion(WinPath path);
    /// <summary>Whether a new file could be created there.</summary>
    bool CanWriteIn(WinPath folder);
    /// <summary>
    /// Lists files only. Subfolders are not included.
    /// </summary>
    IReadOnlyList<WinPath> FilesIn(WinPath folder);
}
