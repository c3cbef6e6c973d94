/*
 * Finds Steam's install folders, library folders and installed apps through the machine reader.
 * Roots reads three registry values. Libraries adds each root plus the path entries of its
 * libraryfolders.vdf, and Apps reads each library's appmanifest_*.acf files for name and
 * installdir. Both file kinds go through one tokenizer, and every public list is de-duplicated
 * with the first occurrence kept.
 */
using System.Text;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Games;

/// <summary>Steam's install layout: every library folder, every installed app.</summary>
public static class Steam
{
    /// <summary>
    /// Read in this order through the native 64-bit view, so a per-user SteamPath is listed before
    /// the machine-wide InstallPath values.
    /// </summary>
    private static readonly (string Key, string Value)[] InstallKeys = {
        (@"HKCU\Software\Valve\Steam", "SteamPath"),
        (@"HKLM\SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath"),
        (@"HKLM\SOFTWARE\Valve\Steam", "InstallPath")
    };

    /// <summary>The Steam install folder, wherever the registry says it is.</summary>
    public static IReadOnlyList<WinPath> Roots(IMachineReader machine)
    {
        ArgumentNullException.ThrowIfNull(machine);
        var found = new List<WinPath>();
        foreach (var (key, value) in InstallKeys)
            if (machine.Registry.Read(RegistryPath.Parse(key, RegistryViewKind.Native64), value).Value
                    is RegistryValue.Str { Value: var path }
                && WinPath.TryParse(path, out var root))
                found.Add(root);
        // A folder named by several keys appears once, at its first position.
        return [.. found.Distinct()];
    }

    /// <summary>Every Steam library folder: the install folder plus each <c>path</c> entry in <c>libraryfolders.vdf</c>.</summary>
    public static IReadOnlyList<WinPath> Libraries(IMachineReader machine)
    {
        ArgumentNullException.ThrowIfNull(machine);
        var libraries = new List<WinPath>();
        foreach (var root in Roots(machine))
        {
            libraries.Add(root);
            // A root without a readable libraryfolders.vdf still counts as a library. Bytes are
            // decoded as UTF-8, and paths that fail to parse are dropped.
            var vdf = machine.GameFiles.ReadAllBytes(root.Append("steamapps").Append("libraryfolders.vdf"));
            if (vdf is not null)
                foreach (var path in LibraryPaths(Encoding.UTF8.GetString(vdf)))
                    if (WinPath.TryParse(path, out var library)) libraries.Add(library);
        }
        // A vdf path equal to a root, or shared by two roots, is kept once.
        return [.. libraries.Distinct()];
    }

    /// <summary>Every installed Steam app: <c>steamapps/common/•</c> for each one's <c>appmanifest_*.acf</c>.</summary>
    public static IReadOnlyList<App> Apps(IMachineReader machine)
    {
        ArgumentNullException.ThrowIfNull(machine);
        var apps = new List<App>();
        foreach (var library in Libraries(machine))
        {
            var steamapps = library.Append("steamapps");
            foreach (var manifest in machine.GameFiles.List(steamapps, "appmanifest_*.acf"))
            {
                var bytes = machine.GameFiles.ReadAllBytes(steamapps.Append(manifest));
                if (bytes is null) continue;
                var tokens = Tokens(Encoding.UTF8.GetString(bytes)).ToList();
                var name = Value(tokens, "name");
                var installDir = Value(tokens, "installdir");
                // The pattern not [_, ..] rejects a null or empty value. An installdir with a
                // slash, or equal to . or .., is refused so the folder stays one level under
                // steamapps\common; installdir Foo in D:\Games\steamapps gives
                // D:\Games\steamapps\common\Foo.
                if (name is not [_, ..] || installDir is not [_, ..]
                    || installDir.IndexOfAny(['\\', '/']) >= 0
                    || installDir is "." or ".."
                    || !WinPath.TryParse(steamapps.Value + @"\common\" + installDir, out var folder))
                    continue;
                apps.Add(new App(name, folder));
            }
        }
        // Two manifests naming one folder yield only the first app found.
        return [.. apps.DistinctBy(a => a.Folder)];
    }

    /// <summary>
    /// Pairs each token with its successor and returns the second text of the first pair where both
    /// are quoted and the first equals key, ignoring case: "name" "Portal" gives Portal. With no
    /// match the default tuple's Text is null.
    /// </summary>
    private static string? Value(List<(string Text, bool Quoted)> tokens, string key)
        => tokens.Zip(tokens.Skip(1)).FirstOrDefault(p => p.First is (_, true) && p.Second is (_, true)
               && string.Equals(p.First.Text, key, StringComparison.OrdinalIgnoreCase)).Second.Text;

    /// <summary>The <c>path</c> values of a <c>libraryfolders.vdf</c> — quoted text, nothing else.</summary>
    public static IReadOnlyList<string> LibraryPaths(string vdf)
    {
        ArgumentNullException.ThrowIfNull(vdf);
        var tokens = Tokens(vdf).ToList();
        var paths = new List<string>();
        // In "path" "D:\\Games" the quoted key is followed by a quoted value, so D:\Games is
        // added, already unescaped by the tokenizer.
        for (var i = 0; i + 1 < tokens.Count; i++)
            if (tokens[i] is (var key, true) && string.Equals(key, "path", StringComparison.OrdinalIgnoreCase)
                && tokens[i + 1].Quoted)
                paths.Add(tokens[i + 1].Text);
        return paths;
    }

    /// <summary>Quoted strings and unquoted words, in order.</summary>
    private static IEnumerable<(string Text, bool Quoted)> Tokens(string text)
    {
        // Braces become single unquoted tokens. Whitespace and // comments are skipped, and
        // everything else becomes a quoted string or a bare word.
        for (var i = 0; i < text.Length;)
        {
            var c = text[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c is '{' or '}') { yield return (c.ToString(), false); i++; continue; }
            if (c == '/' && i + 1 < text.Length && text[i + 1] == '/')
            {
                while (i < text.Length && text[i] != '\n') i++;
                continue;
            }
            if (c == '"')
            {
                var sb = new StringBuilder();
                i++;
                while (i < text.Length && text[i] != '"')
                {
                    // A backslash takes the next character: \n and \t become newline and tab, and
                    // any other character stands as itself, so C:\\Steam reads as C:\Steam.
                    if (text[i] == '\\' && i + 1 < text.Length)
                    {
                        sb.Append(text[i + 1] switch { 'n' => '\n', 't' => '\t', var e => e });
                        i += 2;
                    }
                    else sb.Append(text[i++]);
                }
                // Steps past the closing quote. An unterminated string ends at the end of the text
                // and is still yielded.
                i++;
                yield return (sb.ToString(), true);
                continue;
            }
            // A bare word runs until whitespace, a quote or a brace.
            var start = i;
            while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] is not ('"' or '{' or '}')) i++;
            yield return (text[start..i], false);
        }
    }

    /// <summary>An app installed under Steam's <c>steamapps/common</c>.</summary>
    public sealed record App(string Name, WinPath Folder);
}
