namespace GarteVia.Core.Abstractions;

/// <summary>
/// An absolute Windows file-system path (<c>C:\…</c> or <c>\\server\share\…</c>), normalised to backslashes with no
/// trailing separator except on a drive root.
/// </summary>
public readonly record struct WinPath : IEquatable<WinPath>
{
    private WinPath(string value) => Value = value;

    /// <summary>The full path text.</summary>
    public string Value { get; }

    /// <summary>The last segment: the file or folder name; empty for a root.</summary>
    public string Name => Value.Length == Root.Length ? string.Empty : Value[(Value.LastIndexOf('\\') + 1)..];

    /// <summary>The drive or share root with its trailing separator, e.g. <c>C:\</c>.</summary>
    public string Root
    {
        get
        {
            if (!Value.StartsWith(@"\\", StringComparison.Ordinal))
            {
                return Value[..2] + "\\";
            }
            // \\server\share is the root of a UNC path.
            var share = Value.IndexOf('\\', Value.IndexOf('\\', 2) + 1);
            return (share < 0 ? Value : Value[..share]) + "\\";
        }
    }

    /// <summary>The folder holding this path; null for a root.</summary>
    public WinPath? Parent
    {
        get
        {
            if (Name.Length == 0) return null;
            var cut = Value.LastIndexOf('\\');
            return new WinPath(cut < Root.Length ? Root : Value[..cut]);
        }
    }

    /// <summary>A child path one or more segments deeper.</summary>
    public WinPath Append(string relative)
    {
        ArgumentException.ThrowIfNullOrEmpty(relative);
        var segments = relative.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0 || segments.Any(s => s is "." or ".." || s.IndexOfAny(InvalidChars) >= 0))
        {
            throw new ArgumentException($"'{relative}' is not a relative path.", nameof(relative));
        }
        return new WinPath(Value.TrimEnd('\\') + "\\" + string.Join('\\', segments));
    }

    /// <summary>Whether this path is <paramref name="folder"/> itself or lies inside it.</summary>
    public bool IsUnder(WinPath folder) =>
        Equals(folder) || Value.StartsWith(folder.Value.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);

    /// <summary>Parses an absolute path.</summary>
    /// <exception cref="FormatException">The text is not an absolute Windows path.</exception>
    public static WinPath Parse(string text) =>
        TryParse(text, out var path) ? path : throw new FormatException($"'{text}' is not an absolute Windows path.");

    /// <summary>Parses an absolute path; false for a relative, blank or malformed one.</summary>
    public static bool TryParse(string? text, out WinPath path)
    {
        path = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim().Replace('/', '\\');
        bool drive = t.Length >= 3 && char.IsAsciiLetter(t[0]) && t[1] == ':' && t[2] == '\\';
        bool unc = t.StartsWith(@"\\", StringComparison.Ordinal) && t.Length > 2;
        if (!drive && !unc) return false;
        var segments = t[(drive ? 3 : 2)..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (unc && segments.Length < 2) return false;
        if (segments.Any(s => s is "." or ".." || s.IndexOfAny(InvalidChars) >= 0)) return false;
        path = new WinPath((drive ? char.ToUpperInvariant(t[0]) + @":\" : @"\\") + string.Join('\\', segments));
        return true;
    }

    private static readonly char[] InvalidChars = ['<', '>', ':', '"', '|', '?', '*', '\0'];

    /// <summary>Case-insensitive, as Windows paths are.</summary>
    public bool Equals(WinPath other) => string.Equals(Value, other.Value, StringComparison.OrdinalIgnoreCase);

    /// <summary>Hashed case-insensitively, matching <see cref="Equals(WinPath)"/>.</summary>
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Value ?? string.Empty);

    /// <inheritdoc />
    public override string ToString() => Value;
}
