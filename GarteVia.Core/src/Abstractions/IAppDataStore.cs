namespace GarteVia.Core.Abstractions;

/// <summary>The files GarteVia keeps under its own data folder (<see cref="AppPaths"/>).</summary>
public interface IAppDataStore
{
    /// <summary>Whether the file exists.</summary>
    bool Exists(WinPath file);

    /// <summary>The file's bytes; null when it does not exist.</summary>
    byte[]? ReadAllBytes(WinPath file);

    /// <summary>Writes the whole file so a reader never sees half of it, creating its folder.</summary>
    void WriteAllBytesAtomic(WinPath file, ReadOnlySpan<byte> content);

    /// <summary>The files directly in <paramref name="directory"/> whose names end with <paramref name="suffix"/>.</summary>
    IReadOnlyList<WinPath> ListFiles(WinPath directory, string suffix);

    /// <summary>Moves an unreadable file aside under a new name and returns where it went.</summary>
    WinPath SetAside(WinPath file);

    /// <summary>Deletes the file; false when there was none.</summary>
    bool Delete(WinPath file);
}
