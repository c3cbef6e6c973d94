using GarteVia.Core.Abstractions;

namespace GarteVia.Tests.Fakes;

/// <summary>The app's data folder in memory.</summary>
public sealed class MemoryAppDataStore : IAppDataStore
{
    public Dictionary<WinPath, byte[]> Files { get; } = [];

    public bool Exists(WinPath file) => Files.ContainsKey(file);

    /// <summary>Files another program holds open, so reading them fails.</summary>
    public HashSet<WinPath> InUse { get; } = [];

    /// <summary>
    /// The in-use check comes before the lookup, so a held file throws even when it is absent. A
    /// missing file gives null.
    /// </summary>
    public byte[]? ReadAllBytes(WinPath file) => InUse.Contains(file) ? throw new IOException("In use.") : Files.GetValueOrDefault(file);

    /// <summary>
    /// The span is copied, so a caller may reuse its buffer after the write.
    /// </summary>
    public void WriteAllBytesAtomic(WinPath file, ReadOnlySpan<byte> content) => Files[file] = content.ToArray();

    /// <summary>
    /// Matches direct children only, with the suffix compared ignoring case.
    /// </summary>
    public IReadOnlyList<WinPath> ListFiles(WinPath directory, string suffix) =>
        [.. Files.Keys.Where(f => f.Parent == directory && f.Name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))];

    public WinPath SetAside(WinPath file)
    {
        var aside = WinPath.Parse(file.Value + ".bad");
        // Throws if the file is absent, and replaces any earlier ".bad" copy.
        Files[aside] = Files[file];
        Files.Remove(file);
        return aside;
    }

    public bool Delete(WinPath file) => Files.Remove(file);
}
