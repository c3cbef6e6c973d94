using GarteVia.Core.Abstractions;
using GarteVia.Core.Machine;

namespace GarteVia.Tests.Fakes;

/// <summary>Game files in memory, under the signed-in player's profile; no game is running.</summary>
public sealed class FakeGameFiles : IGameFileReader, IGameFileWriter
{
    public Dictionary<WinPath, byte[]> Files { get; } = [];

    public UserProfilePaths InteractiveUser { get; } = new(WinPath.Parse(@"C:\Users\player"),
        WinPath.Parse(@"C:\Users\player\AppData\Local"), WinPath.Parse(@"C:\Users\player\AppData\Roaming"),
        WinPath.Parse(@"C:\Users\player\AppData\Local\Temp")) { Documents = WinPath.Parse(@"C:\Users\player\Documents") };

    public byte[]? ReadAllBytes(WinPath file) => Files.GetValueOrDefault(file);

    public bool FileExists(WinPath file) => Files.ContainsKey(file);

    /// <summary>The files, or the folders, straight under <paramref name="folder"/>; the pattern is taken as "*".</summary>
    public IReadOnlyList<string> List(WinPath folder, string pattern, bool folders = false) =>
        [.. Files.Keys.Where(f => f.Value.StartsWith(folder.Value + @"\", StringComparison.OrdinalIgnoreCase))
            .Select(f => f.Value[(folder.Value.Length + 1)..].Split('\\'))
            .Where(parts => folders ? parts.Length > 1 : parts.Length == 1)
            .Select(parts => parts[0]).Distinct(StringComparer.OrdinalIgnoreCase)];

    public bool AnyProcessRunning(IReadOnlyList<string> processNames) => false;

    public void WriteAllBytesAtomic(WinPath file, byte[] content) => Files[file] = content;

    public void Delete(WinPath file) => Files.Remove(file);
}
