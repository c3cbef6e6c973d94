namespace GarteVia.Core.Apps;

/// <summary>
/// Turns a startup command (and an Add/Remove Programs icon value) into the
/// file it runs, so the caller can ask Windows for that file's own icon.
///
/// A quoted command yields the path inside the quotes; an unquoted one is cut
/// after the first extension Windows knows how to iconify. Anything else
/// resolves to null, which the caller draws as the generic icon. Packaged apps
/// are described by a source of the form "appx:family|location".
/// </summary>
public static class ProgramPaths
{
    public const string PackagePrefix = "appx:";

    /// <summary>
    /// The command extensions are only programs Windows can launch; icon values may also name a
    /// library or .ico file.
    /// </summary>
    private static readonly string[] Programs = [".exe", ".lnk", ".com", ".bat", ".cmd", ".msc", ".cpl", ".scr"];
    private static readonly string[] IconFiles = [".exe", ".dll", ".ico", ".lnk", ".cpl", ".scr"];

    /// <summary>The program a startup command runs, or null when it can't be found.</summary>
    public static string? FromCommandLine(string command) => Clean(First(command, Programs));

    /// <summary>
    /// The file an Add/Remove Programs icon value names. Windows stores it as a
    /// file with an optional ",index" behind it, so a trailing ",N" is cut off
    /// before the file is checked.
    /// </summary>
    public static string? FromDisplayIcon(string? displayIcon)
    {
        if (string.IsNullOrWhiteSpace(displayIcon)) return null;
        var value = displayIcon.Trim();
        var comma = value.LastIndexOf(',');
        // The comma must not be first and the tail must parse as an integer, e.g. "app.exe,-101"
        // becomes "app.exe", while "a,b.exe" is left whole.
        if (comma > 0 && int.TryParse(value[(comma + 1)..].Trim(), out _))
            value = value[..comma].Trim();
        return Clean(First(value, IconFiles));
    }

    /// <summary>
    /// The source string for a packaged app, or null when its family name is
    /// blank or its install location isn't a usable path.
    /// </summary>
    public static string? ForPackage(string? familyName, string? installLocation)
    {
        if (string.IsNullOrWhiteSpace(familyName)) return null;
        var location = Clean(installLocation);
        // The family name is trimmed but not checked for '|', so a name containing one won't parse
        // back.
        return location is null ? null : $"{PackagePrefix}{familyName.Trim()}|{location}";
    }

    /// <summary>Splits a source made by <see cref="ForPackage"/> back into its parts.</summary>
    public static bool TryParsePackage(string? source, out string familyName, out string installLocation)
    {
        familyName = installLocation = string.Empty;
        if (source is null || !source.StartsWith(PackagePrefix, StringComparison.Ordinal)) return false;
        var parts = source[PackagePrefix.Length..].Split('|');
        // Exactly two non-empty parts are required; a second '|' fails the parse.
        if (parts is not [var family, var location] || family.Length == 0 || location.Length == 0) return false;
        familyName = family;
        installLocation = location;
        return true;
    }

    private static string? First(string command, string[] extensions)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;
        var value = command.Trim();
        if (value[0] == '"')
        {
            var close = value.IndexOf('"', 1);
            // An unclosed quote or empty quotes ("") gives null rather than guessing.
            return close > 1 ? value[1..close] : null;
        }

        // The earliest position wins across all extensions, so "C:\a.bat\b.exe" stops at ".bat"
        // only if a space, tab or comma follows.
        for (var i = 0; i < value.Length; i++)
        {
            foreach (var ext in extensions)
            {
                if (string.Compare(value, i, ext, 0, ext.Length, StringComparison.OrdinalIgnoreCase) != 0) continue;
                var end = i + ext.Length;
                if (end != value.Length && value[end] is not ('\t' or ' ' or ','))
                    continue; // an extension that merely starts a longer file name, like ".exes"
                return value[..end];
            }
        }
        return null;
    }

    private static string? Clean(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        var value = path.Trim().Trim('"');
        // Over 400 characters is treated as not a path.
        if (value.Length > 400 || value.Length == 0) return null;
        if (value.StartsWith(@"\\", StringComparison.Ordinal) || value.StartsWith("//", StringComparison.Ordinal)) return null; // a server name isn't a file on this machine
        // These characters can't occur in a Windows file path, so any of them means the text isn't
        // one.
        if (value.Any(c => char.IsControl(c) || c is '"' or '*' or '<' or '>' or '?' or '|')) return null;
        return value;
    }
}
