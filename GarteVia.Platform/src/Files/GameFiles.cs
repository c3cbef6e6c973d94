using System.Diagnostics;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Machine;

namespace GarteVia.Platform.Files;

/// <summary>Games' settings files in the signed-in user's folders, and whether a game is running.</summary>
public sealed class GameFiles(IKnownFolders known) : IGameFileReader, IGameFileWriter
{
    /// <summary>
    /// Throws instead of returning null, so every game path built on this assumes someone is signed
    /// in.
    /// </summary>
    public UserProfilePaths InteractiveUser =>
        known.InteractiveUser ?? throw new InvalidOperationException("Nobody is signed in, so there are no game files to read.");

    public WinPath? ProgramData => known.ProgramData;

    public WinPath? ProgramFiles => known.ProgramFiles;

    public byte[]? ReadAllBytes(WinPath file)
    {
        // Only a missing file or folder gives null. A file that exists but can't be opened or read
        // still throws.
        try { return File.ReadAllBytes(file.Value); }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return null; }
    }

    public bool FileExists(WinPath file) => File.Exists(file.Value);

    /// <summary>
    /// Gives bare names, not full paths. A missing folder gives an empty list rather than an error.
    /// </summary>
    public IReadOnlyList<string> List(WinPath folder, string pattern, bool folders = false) =>
        !Directory.Exists(folder.Value) ? []
        : [.. (folders ? Directory.EnumerateDirectories(folder.Value, pattern) : Directory.EnumerateFiles(folder.Value, pattern)).Select(Path.GetFileName).OfType<string>()];

    /// <summary>
    /// An empty list of names is false. "game.EXE" is looked up as "game", since the suffix match
    /// ignores case.
    /// </summary>
    public bool AnyProcessRunning(IReadOnlyList<string> processNames) => processNames.Any(name =>
    {
        // Processes are looked up by image name without its ".exe".
        var running = Process.GetProcessesByName(name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name);
        // Each Process object holds a handle, so all are disposed. Only the count is kept.
        foreach (var process in running) process.Dispose();
        return running.Length > 0;
    });

    public void WriteAllBytesAtomic(WinPath file, byte[] content) => new AppDataStore().WriteAllBytesAtomic(file, content);

    /// <summary>
    /// File.Delete treats a file that is already gone as done.
    /// </summary>
    public void Delete(WinPath file) => File.Delete(file.Value);
}
