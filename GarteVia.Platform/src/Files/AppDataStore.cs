using System.Globalization;
using GarteVia.Core.Abstractions;

namespace GarteVia.Platform.Files;

/// <summary>
/// The app's files on disk. Given the <see cref="AppPaths"/>, a write under the data folder first
/// creates that folder with its locked-down permissions (<see cref="DataDirectory.CreateRootIfMissing"/>);
/// without them, as in tray mode, only files outside it (the user's own) are expected.
/// </summary>
public sealed class AppDataStore(AppPaths? paths = null) : IAppDataStore
{
    public bool Exists(WinPath file) => File.Exists(file.Value);

    public byte[]? ReadAllBytes(WinPath file)
    {
        try { return File.ReadAllBytes(file.Value); }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return null; }
    }

    public void WriteAllBytesAtomic(WinPath file, ReadOnlySpan<byte> content)
    {
        if (paths is not null && file.IsUnder(paths.Root)) DataDirectory.CreateRootIfMissing(paths);
        Directory.CreateDirectory(file.Parent!.Value.Value);

        // Written beside the target under a name no listing matches, flushed to disk, then moved
        // over it in one step, so a reader sees the old file or the new one and never half of it.
        var temp = file.Value + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(content);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, file.Value, overwrite: true);
        }
        catch
        {
            File.Delete(temp);
            throw;
        }
    }

    public IReadOnlyList<WinPath> ListFiles(WinPath directory, string suffix) =>
        Directory.Exists(directory.Value)
            ? [.. Directory.EnumerateFiles(directory.Value)
                .Where(f => f.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                .Select(WinPath.Parse)]
            : [];

    public WinPath SetAside(WinPath file)
    {
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var target = file.Value + ".unreadable-" + stamp;
        // A second file set aside in the same second gets a counter rather than overwriting the first.
        for (var n = 2; File.Exists(target); n++) target = file.Value + ".unreadable-" + stamp + "-" + n.ToString(CultureInfo.InvariantCulture);
        File.Move(file.Value, target);
        return WinPath.Parse(target);
    }

    public bool Delete(WinPath file)
    {
        if (!File.Exists(file.Value)) return false;
        File.Delete(file.Value);
        return true;
    }
}
