using System.Runtime.InteropServices;

namespace GarteVia.Core.Abstractions;

/// <summary>Which registry root a key hangs off.</summary>
public enum RegistryRoot
{
    ClassesRoot,
    CurrentUser,
    LocalMachine,
    Users,
}

/// <summary>Which half of <c>WOW6432Node</c> a 32-bit-relevant operation targets.</summary>
public enum RegistryViewKind
{
    /// <summary>The native 64-bit view — most settings live here.</summary>
    Native64,

    /// <summary>The 32-bit redirection view.</summary>
    Wow6432,
}

/// <summary>
/// Structured value type for full registry key paths.
/// </summary>
[StructLayout(LayoutKind.Auto)]
public readonly record struct RegistryPath : IEquatable<RegistryPath>
{
    /// <summary>Builds a path from a root and a normalised subkey; <c>\</c> and <c>/</c> both work as separators there.</summary>
    public RegistryPath(RegistryRoot root, string subKey, RegistryViewKind view = RegistryViewKind.Native64)
    {
        ArgumentNullException.ThrowIfNull(subKey);
        // Splitting on backslash with empty entries removed drops leading, trailing and doubled
        // separators. For example, "/Software//Foo\" becomes "Software\Foo", and an empty or
        // all-separator subkey becomes "" (the root itself).
        string normalised = string.Join('\\', subKey.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries));

        // '.' / '..' would silently address a different key than the write shows. Single dots inside a name remain legal.
        if (normalised.Split('\\').Any(s => s is "." or ".."))
        {
            // The check runs on whole segments after normalisation, so "a/./b" is rejected while
            // "v1.2" is accepted.
            throw new ArgumentException("Registry paths cannot contain '.' or '..' segments.", nameof(subKey));
        }

        Root = root;
        SubKey = normalised;
        View = view;
    }

    /// <summary>Which root the key hangs off.</summary>
    public RegistryRoot Root { get; }

    /// <summary>The normalised subkey beneath it; empty for the root itself.</summary>
    public string SubKey { get; }

    /// <summary>Which registry view the write goes through, for keys that exist twice on 64-bit Windows.</summary>
    public RegistryViewKind View { get; }

    /// <summary>Parses e.g. <c>HKLM\SOFTWARE\Policies\Microsoft\Windows Defender</c> (forward slashes also work).</summary>
    /// <exception cref="FormatException">The root prefix is unknown.</exception>
    public static RegistryPath Parse(string text, RegistryViewKind view = RegistryViewKind.Native64)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        string normalised = text.Trim().Replace('/', '\\');
        int slash = normalised.IndexOf('\\', StringComparison.Ordinal);
        // Without a separator the whole text is the root name, so "HKLM" alone parses to the root
        // with an empty subkey.
        string rootName = slash < 0 ? normalised : normalised[..slash];
        string rest = slash < 0 ? string.Empty : normalised[(slash + 1)..];

        // Root names match case-insensitively, so "hklm" and "HKEY_LOCAL_MACHINE" both map to
        // LocalMachine. Any other prefix, including a blank one from leading separators, throws
        // FormatException.
        RegistryRoot root = rootName.ToUpperInvariant() switch
        {
            "HKLM" or "HKEY_LOCAL_MACHINE" => RegistryRoot.LocalMachine,
            "HKCU" or "HKEY_CURRENT_USER" => RegistryRoot.CurrentUser,
            "HKU" or "HKEY_USERS" => RegistryRoot.Users,
            "HKCR" or "HKEY_CLASSES_ROOT" => RegistryRoot.ClassesRoot,
            _ => throw new FormatException($"Unknown registry root '{rootName}'.")
        };
        // The rest goes through the constructor, so Parse gets the same separator clean-up and
        // dot-segment rejection as direct construction.
        return new RegistryPath(root, rest, view);
    }

    /// <summary>A child key one level deeper, sharing this path's root and view.</summary>
    public RegistryPath Child(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        // A name holding a backslash would add more than one level, and a dot name would address a
        // different key, so both are refused.
        if (name.Contains('\\', StringComparison.Ordinal) || name is "." or "..")
        {
            throw new ArgumentException("Child must be a single key name.", nameof(name));
        }
        // With an empty subkey the name is used bare, so a child of a root never starts with a
        // separator.
        return new RegistryPath(Root, SubKey.Length == 0 ? name : SubKey + "\\" + name, View);
    }

    /// <summary>Case-insensitive: registry subkey names are, so two spellings of one path still compare equal.</summary>
    public bool Equals(RegistryPath other) =>
        Root == other.Root && View == other.View && string.Equals(SubKey, other.SubKey, StringComparison.OrdinalIgnoreCase);

    /// <summary>Hashed case-insensitively, matching <see cref="Equals(RegistryPath)"/>.</summary>
    public override int GetHashCode() => HashCode.Combine(Root, View,
        StringComparer.OrdinalIgnoreCase.GetHashCode(SubKey ?? string.Empty));

    /// <summary>The long form, e.g. <c>HKLM\SOFTWARE\Policies\...</c> — the same shape <see cref="Parse"/> reads back.</summary>
    public override string ToString()
    {
        string rootName = Root switch
        {
            RegistryRoot.LocalMachine => "HKLM",
            RegistryRoot.CurrentUser => "HKCU",
            RegistryRoot.Users => "HKU",
            _ => "HKCR",
        };
        // An empty subkey prints just the root name, e.g. "HKCU".
        string full = SubKey.Length == 0 ? rootName : rootName + "\\" + SubKey;
        return View == RegistryViewKind.Wow6432 ? full + " (32-bit view)" : full;
    }
}
