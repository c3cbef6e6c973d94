using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Machine;

/// <summary>
/// Read-only view of the interactive user's game files and running processes.
/// </summary>
public interface IGameFileReader
{
    /// <summary>The profile paths of this logon session's user — where game files live.</summary>
    UserProfilePaths InteractiveUser { get; }

    /// <summary>The ProgramData root; null when not known.</summary>
    WinPath? ProgramData => null;

    /// <summary>The Program Files root; null when not known.</summary>
    WinPath? ProgramFiles => null;

    /// <param name="file">Absolute path on the user's drive.</param>
    /// <returns>The file's bytes; null when the file isn't there.</returns>
    byte[]? ReadAllBytes(WinPath file);

    /// <summary>True if <paramref name="file"/> exists.</summary>
    bool FileExists(WinPath file);

    /// <summary>Names of the entries in <paramref name="folder"/> that match <paramref name="pattern"/>; folders instead of files when asked. Default ⇒ none.</summary>
    IReadOnlyList<string> List(WinPath folder, string pattern, bool folders = false) => Array.Empty<string>();

    /// <summary>True if a process with any of these image base names is running.</summary>
    bool AnyProcessRunning(IReadOnlyList<string> processNames);
}
