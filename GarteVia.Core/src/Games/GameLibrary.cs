using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Games
{
    /// <summary>
    /// What is installed on the machine at hand, as the user already
    /// experiences it through Steam or Epic Games.
    /// </summary>
    public static class GameLibrary
    {
        /// <summary>
        /// Words in a program's name that mark it as a helper rather than
        /// the game itself.
        /// </summary>
        private static readonly string[] HelperWords =
        {
            "anticheat", "battleye", "bootstrap", "browser", "cefsub",
            "cleaner", "crash", "diagnostic", "error", "handler", "helper",
            "install", "launcher", "overlay", "prereq", "protected",
            "redist", "report", "service", "setup", "unins", "update",
            "webview",
        };

        /// <summary>
        /// The games on the machine: the priority list's own entries
        /// first, then Steam's and Epic Games' installs by name. A store's
        /// entry whose programs were already found is not a second game.
        /// </summary>
        public static IReadOnlyList<LibraryGame> Find(IMachineReader machine)
        {
            System.ArgumentNullException.ThrowIfNull(machine);
            IGameFileReader files = machine.GameFiles;
            List<LibraryGame> games = PriorityGames.Find(machine)
                .Select(g => new LibraryGame(
                    g.Name, g.Publisher, g.Programs, g.Icon))
                .ToList();

            // Priority programs are matched without regard to case, so a Steam or Epic install
            // sharing any of them is not listed as a second game.
            HashSet<string> known = games
                .SelectMany(g => g.Programs)
                .Select(DrsTarget.FileNameOf)
                .ToHashSet(System.StringComparer.OrdinalIgnoreCase);
            List<LibraryGame> others = new();

            void Add(string name, string source, WinPath folder)
            {
                IReadOnlyList<WinPath> programs =
                    MainPrograms(files, folder);
                // A store entry is dropped when no main program is found, or when even one of its
                // programs is already claimed.
                if (programs.Count > 0
                    && !programs.Any(p => known.Contains(p.Name)))
                {
                    others.Add(new LibraryGame(name.Trim(), source,
                        new ReadOnlyCollection<string>(
                            programs.Select(p => p.Name).ToList()),
                        programs[0]));
                    // Claimed only after the check, so a later store entry sharing a program is
                    // skipped; Steam entries are added first and so win over Epic ones.
                    known.UnionWith(programs.Select(p => p.Name));
                }
            }

            foreach (Steam.App app in Steam.Apps(machine))
            {
                Add(app.Name, "Steam", app.Folder);
            }

            foreach (PriorityGames.EpicInstall install in
                PriorityGames.EpicInstalls(files)
                    .Where(e => e.IsGame && !string.IsNullOrEmpty(e.DisplayName)))
            {
                // DisplayName cannot be null or empty here; the filter above excludes such
                // entries.
                Add(install.DisplayName!, "Epic Games", install.InstallLocation);
            }

            List<LibraryGame> result = new(games);
            // Priority games keep their list order; store games follow, sorted by name ignoring
            // case.
            result.AddRange(others.OrderBy(
                g => g.Name, System.StringComparer.OrdinalIgnoreCase));
            return new ReadOnlyCollection<LibraryGame>(result);
        }

        /// <summary>
        /// The game executables in a game's folder: the -Shipping programs
        /// under Binaries\Win64 first, then the programs with a matching
        /// _Data folder, then the one or two programs that are no helpers
        /// in the folder itself or its likely subfolders.
        /// </summary>
        public static IReadOnlyList<WinPath> MainPrograms(
            IGameFileReader files, WinPath folder)
        {
            System.ArgumentNullException.ThrowIfNull(files);
            List<WinPath> directories = new System.Collections.Generic
                .IEnumerable<WinPath?>[]
                {
                    files.List(folder, "*", true)
                        .Select(project =>
                            Under(folder, project, "Binaries", "Win64")),
                    new[] { Under(folder, "Binaries", "Win64") },
                }.SelectMany(directory => directory)
                .OfType<WinPath>().ToList();
            List<WinPath> shipping = directories
                .SelectMany(dir => Programs(files, dir))
                .Where(p => p.Name.EndsWith("-Shipping.exe",
                    System.StringComparison.OrdinalIgnoreCase)).ToList();
            int count = shipping.Count;
            // Only one to three -Shipping programs count as the answer; none or four and more fall
            // through to the _Data rule.
            if (count > 0 && count <= 3)
            {
                return shipping;
            }

            HashSet<string> data = files
                .List(folder, "*_Data", true)
                .ToHashSet(System.StringComparer.OrdinalIgnoreCase);
            List<WinPath> named = Programs(files, folder)
                .Where(p => data.Contains(p.Name[..^".exe".Length] + "_Data"))
                .ToList();
            if (named.Count > 0)
            {
                return named;
            }

            // Searched in order: the folder itself, the Binaries\Win64 folders, then bin\x64, bin
            // and x64; the first with one or two non-helper programs wins.
            IEnumerable<WinPath> candidates = new[] { folder }
                .Concat(directories)
                .Concat(new[]
                {
                    Under(folder, "bin", "x64"),
                    Under(folder, "bin"),
                    Under(folder, "x64"),
                }.OfType<WinPath>());
            foreach (WinPath directory in candidates)
            {
                List<WinPath> main = Programs(files, directory)
                    .Where(p => !IsHelper(p.Name)).ToList();
                count = main.Count;
                if (count > 0 && count <= 2)
                {
                    return main;
                }
            }
            // Empty when no rule matched, which makes Find skip the store entry.
            return System.Array.Empty<WinPath>();
        }

        /// <summary>
        /// Whether a program is one of a game's own helpers rather than
        /// a game program - launchers, crash reporters, installers, what
        /// a game's folder carries besides its own programs.
        /// </summary>
        public static bool IsHelper(string program)
        {
            System.ArgumentNullException.ThrowIfNull(program);
            string file = DrsTarget.FileNameOf(program);
            string stem = file.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase)
                ? file[..^".exe".Length] : file;
            // Any stem containing a helper word counts, e.g. MyLauncherX.exe matches "launcher";
            // the _BE and _EAC checks look only at the end.
            return HelperWords.Any(w => stem.Contains(
                    w, System.StringComparison.OrdinalIgnoreCase))
                || stem.EndsWith("_BE", System.StringComparison.OrdinalIgnoreCase)
                || stem.EndsWith("_EAC", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The executables directly in a folder.</summary>
        private static IEnumerable<WinPath> Programs(
            IGameFileReader files, WinPath folder) =>
            files.List(folder, "*.exe", false)
                .Select(name => Under(folder, name)).OfType<WinPath>();

        private static WinPath? Under(WinPath folder, params string[] parts)
        {
            // Each part must be one non-empty segment with no ".", "..", slash, backslash or
            // colon, so a listed name stays inside the folder; any other part, or an unparsable
            // path, gives null.
            return parts.All(p => p.Length > 0 && p != "." && p != ".."
                    && p.IndexOfAny(new[] { '\\', '/', ':' }) < 0)
                && WinPath.TryParse(folder.Value.TrimEnd('\\') + "\\"
                    + string.Join('\\', parts), out WinPath path)
                ? path : null;
        }
    }
}
