using System.Text;
using System.Text.Json;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Games;

// The curated set of games to look for, each found by where its launcher or store installs it.
// Each installed game lists its distinct executable names, or its full paths where asked for;
// a game with no existing executable is left out.
public static class PriorityGames
{
    // The Minecraft Launcher's Store package, whose local cache holds the Java runtimes.
    public const string JavaPackage = "Microsoft.4297127D64EC6_8wekyb3d8bbwe";

    public static IReadOnlyList<PriorityGame> Find(IMachineReader machine)
    {
        ArgumentNullException.ThrowIfNull(machine);
        var files = machine.GameFiles;
        var epic = EpicInstalls(files);
        var steam = Steam.Libraries(machine);
        var found = new List<PriorityGame>();
        // One candidate per Steam library; a library whose joined path fails to parse is dropped
        // rather than failing the game.
        IEnumerable<WinPath> SteamPaths(string relative) => steam
            .Select(lib => Join(lib, @"steamapps\common\" + relative))
            .OfType<WinPath>();
        // AppName is compared ignoring case, and every matching install is a candidate, so an app
        // recorded in both a manifest and LauncherInstalled.dat yields the same path twice until
        // Add deduplicates it.
        IEnumerable<WinPath> Epic(string appName, string relative) => epic
            .Where(e => string.Equals(e.AppName, appName, StringComparison.OrdinalIgnoreCase))
            .Select(e => Join(e.InstallLocation, relative))
            .OfType<WinPath>();
        // Keep the candidates that exist; a game with none of them is not installed.
        void Add(string id, string name, string publisher, IEnumerable<WinPath> candidates, bool fullPaths = false)
        {
            // Candidates are tested in the order given and deduplicated by full path ignoring
            // case, so existing[0] is the first existing candidate in that order; every list
            // passed here is ordered by preference.
            var existing = candidates.Where(files.FileExists).DistinctBy(p => p.Value, StringComparer.OrdinalIgnoreCase).ToList();
            if (existing.Count > 0)
            {
                // Names are deduplicated again because different folders can hold the same file
                // name, such as r5apex.exe under both a Steam library and the registry folder;
                // with fullPaths every distinct path stays.
                var listed = fullPaths ? existing.Select(p => p.Value) : existing.Select(p => p.Name).Distinct(StringComparer.OrdinalIgnoreCase);
                found.Add(new PriorityGame(id, name, publisher, [.. listed], existing[0]));
            }
        }
        Add("fortnite", "Fortnite", "Epic Games", Epic("Fortnite", @"FortniteGame\Binaries\Win64\FortniteClient-Win64-Shipping.exe"));
        Add("valorant", "VALORANT", "Riot Games", Valorant(files));
        Add("cs2", "Counter-Strike 2", "Valve", SteamPaths(@"Counter-Strike Global Offensive\game\bin\win64\cs2.exe"));
        Add("apex", "Apex Legends", "Respawn Entertainment", new[]
        {
            @"Apex Legends\r5apex_dx12.exe", @"Apex Legends\r5apex.exe",
        }.SelectMany(SteamPaths).Concat(InstallDirs(machine, @"HKLM\SOFTWARE\Respawn\Apex", "Install Dir").SelectMany(d => new[] { Join(d, @"r5apex_dx12.exe"), Join(d, @"r5apex.exe") }.OfType<WinPath>())).ToList());
        Add("r6siege", "Rainbow Six Siege", "Ubisoft", new[]
        {
            "RainbowSix.exe", "RainbowSix_Vulkan.exe", "RainbowSixHelper.exe",
        }.SelectMany(exe => SteamPaths(@"Tom Clancy's Rainbow Six Siege\" + exe).Concat(UbisoftDirs(machine).Select(d => Join(d, exe)).OfType<WinPath>())).ToList());
        Add("rocketleague", "Rocket League", "Psyonix", Epic("Sugar", @"Binaries\Win64\RocketLeague.exe")
            .Concat(SteamPaths(@"rocketleague\Binaries\Win64\RocketLeague.exe")).ToList());
        // The Xbox app installs Bedrock under XboxGames on whichever drive was chosen, so every
        // drive letter is tried.
        Add("minecraft", "Minecraft for Windows", "Mojang Studios", Enumerable.Range('C', 'Z' - 'C' + 1)
            .Select(letter => WinPath.Parse($@"{(char)letter}:\XboxGames\Minecraft for Windows\Content\Minecraft.Windows.exe")));
        // Java Edition runs through the launcher's own Java runtimes, which all share the name
        // javaw.exe, so their full paths are listed.
        Add("minecraft-java", "Minecraft: Java Edition", "Mojang Studios", JavaRuntimes(files), fullPaths: true);
        return found;
    }

    /// <summary>
    /// A trailing backslash on the folder is trimmed so "D:\Games\" and "D:\Games" join to the same
    /// path; null when the result does not parse as a WinPath.
    /// </summary>
    private static WinPath? Join(WinPath folder, string relative) => WinPath.TryParse(folder.Value.TrimEnd('\\') + @"\" + relative, out var p) ? p : null;

    internal sealed record EpicInstall(string AppName, WinPath InstallLocation, string? DisplayName, bool IsGame);

    // Every install: the launcher's per-install manifests and its legacy LauncherInstalled.dat.
    // An entry without categories counts as a game; otherwise it must be listed under "games".
    internal static List<EpicInstall> EpicInstalls(IGameFileReader files)
    {
        var installs = new List<EpicInstall>();
        // Without a ProgramData folder neither manifest source can be located, so the list is
        // empty.
        if (files.ProgramData is not { } common) return installs;
        if (Join(common, @"Epic\EpicGamesLauncher\Data\Manifests") is { } manifests)
            foreach (var item in files.List(manifests, "*.item", folders: false)
                         .Select(n => Join(manifests, n)).OfType<WinPath>().Select(file => Json(files, file)).OfType<JsonDocument>())
                using (item) Read(item.RootElement);
        // Entries from this file are appended after the per-install manifests, so a manifest entry
        // comes first for the same app.
        if (Join(common, @"Epic\UnrealEngineLauncher\LauncherInstalled.dat") is { } legacy && Json(files, legacy) is { } dat)
            using (dat)
                if (dat.RootElement.ValueKind == JsonValueKind.Object
                    && dat.RootElement.TryGetProperty("InstallationList", out var list) && list.ValueKind == JsonValueKind.Array)
                    foreach (var item in list.EnumerateArray())
                        Read(item);
        return installs;

        void Read(JsonElement item)
        {
            // An entry lacking a string AppName or a parseable InstallLocation is skipped
            // silently, so one malformed entry does not stop the others.
            if (item.ValueKind != JsonValueKind.Object
                || !item.TryGetProperty("AppName", out var name) || name.ValueKind != JsonValueKind.String
                || !item.TryGetProperty("InstallLocation", out var location) || location.ValueKind != JsonValueKind.String
                || !WinPath.TryParse(location.GetString(), out var folder))
                return;
            string? display = item.TryGetProperty("DisplayName", out var text) && text.ValueKind == JsonValueKind.String ? text.GetString() : null;
            // A missing or non-array AppCategories means game is true; an array counts only if
            // some string element equals "games" ignoring case.
            var game = !item.TryGetProperty("AppCategories", out var categories) || categories.ValueKind != JsonValueKind.Array
                || categories.EnumerateArray().Any(c => c.ValueKind == JsonValueKind.String &&
                    string.Equals(c.GetString(), "games", StringComparison.OrdinalIgnoreCase));
            installs.Add(new EpicInstall(name.GetString()!, folder, display, game));
        }
    }

    private static JsonDocument? Json(IGameFileReader files, WinPath file)
    {
        // Unreadable files give null and malformed JSON is swallowed, so a single bad manifest
        // only drops that manifest; trailing commas and comments are tolerated.
        try { return files.ReadAllBytes(file) is { } bytes ? JsonDocument.Parse(bytes, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }) : null; }
        catch (JsonException) { return null; }
    }

    private static IEnumerable<WinPath> Valorant(IGameFileReader files)
    {
        // Riot's launcher metadata names the install folder.
        if (files.ProgramData is not { } common || Join(common, @"Riot Games\Metadata\valorant.live\valorant.live.product_settings.yaml") is not { } settings
            || files.ReadAllBytes(settings) is not { } text)
            yield break;
        // Splitting on '\n' and trimming each line also handles CRLF endings; every
        // product_install_full_path line is used, not only the first.
        foreach (var line in Encoding.UTF8.GetString(text).Split('\n'))
        {
            var trimmed = line.Trim();
            if (!trimmed.StartsWith("product_install_full_path:", StringComparison.Ordinal)) continue;
            // Surrounding single or double quotes are stripped, so product_install_full_path:
            // "C:\Riot Games\VALORANT" yields C:\Riot Games\VALORANT.
            var value = trimmed["product_install_full_path:".Length..].Trim().Trim('"', '\'');
            if (!WinPath.TryParse(value, out var folder)) continue;
            if (Join(folder, @"ShooterGame\Binaries\Win64\VALORANT-Win64-Shipping.exe") is { } live) yield return live;
            // The same tree under a "live" folder is tried too.
            if (Join(folder, @"live\ShooterGame\Binaries\Win64\VALORANT-Win64-Shipping.exe") is { } branch) yield return branch;
        }
    }

    private static IEnumerable<WinPath> InstallDirs(IMachineReader machine, string key, string value)
    {
        // Both the key itself and its 32-bit WOW6432Node counterpart are read.
        var wow6432 = key.Replace(@"HKLM\SOFTWARE\", @"HKLM\SOFTWARE\WOW6432Node\", StringComparison.OrdinalIgnoreCase);
        // Distinct avoids reading the same key twice when the key is not under HKLM\SOFTWARE\ and
        // the replacement leaves it unchanged.
        foreach (var candidate in new[] { key, wow6432 }.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Only string values that parse as paths are used; other value kinds or a missing
            // value yield nothing.
            var reading = machine.Registry.Read(RegistryPath.Parse(candidate, RegistryViewKind.Native64), value);
            if (reading.Value is RegistryValue.Str s && WinPath.TryParse(s.Value, out var folder))
                yield return folder;
        }
    }

    private static IEnumerable<WinPath> UbisoftDirs(IMachineReader machine)
    {
        var installs = RegistryPath.Parse(@"HKLM\SOFTWARE\WOW6432Node\Ubisoft\Launcher\Installs", RegistryViewKind.Native64);
        // One install folder per subkey under Installs, gathered eagerly so the registry is read
        // once rather than on each enumeration per executable name.
        return machine.Registry.GetSubKeyNames(installs)
            .SelectMany(id => InstallDirs(machine, $@"{installs}\{id}", "InstallDir")).ToList();
    }

    private static IEnumerable<WinPath> JavaRuntimes(IGameFileReader files)
    {
        // Each runtime component is a folder named for it, holding `windows-x64\<name>\bin\javaw.exe`.
        if (files.InteractiveUser?.LocalAppData is not { } local
            || Join(local, $@"Packages\{JavaPackage}\LocalCache\Local\runtime") is not { } runtime)
            return Array.Empty<WinPath>();
        // Every top-level entry is treated as a runtime folder; entries without a javaw.exe are
        // filtered later by Add's existence check.
        return files.List(runtime, "*", folders: true)
            .Select(name => Join(runtime, name + @"\windows-x64\" + name + @"\bin\javaw.exe"))
            .OfType<WinPath>().ToList();
    }

}
