using GarteVia.Core.Abstractions;
using GarteVia.Core.Apps;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Debloat;

/// <summary>
/// A program present on this PC — one entry of the same uninstall ledger Windows reads for Settings
/// → Installed apps — shaped for display rather than for registry I/O.
/// </summary>
public sealed record DesktopProgram(string Name, string Publisher, string Version, DateOnly? Installed,
    long? SizeKilobytes, string? IconPath, Guid? MsiProductCode) {
    /// <summary>True when this entry is a Windows Installer product.</summary>
    public bool IsMsi => MsiProductCode is not null;
}

/// <summary>
/// Reads the uninstall ledger of this PC.
/// </summary>
public static class DesktopPrograms {
    /// <summary>
    /// Order matters: Read keeps the first entry it meets for each name and version, so 64-bit HKLM
    /// wins over WOW6432Node, which wins over HKCU.
    /// </summary>
    private static readonly RegistryPath[] UninstallKeys = [
        RegistryPath.Parse(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", RegistryViewKind.Native64),
        RegistryPath.Parse(@"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", RegistryViewKind.Native64),
        RegistryPath.Parse(@"HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", RegistryViewKind.Native64),
    ];

    // Release types that mark a patch rather than a program.
    private static readonly string[] HiddenReleaseTypes = ["Security Update", "Update Rollup", "Hotfix", "ServicePack"];

    /// <summary>The uninstall ledger, merged the way Settings merges it, A to Z.</summary>
    public static IReadOnlyList<DesktopProgram> Read(IRegistryReader registry) {
        ArgumentNullException.ThrowIfNull(registry);

        // Keyed on name, a NUL separator, then version, ignoring case. "7-Zip" 23.01 in both HKLM
        // views appears once, but 23.01 and 24.08 appear as two rows.
        var byIdentity = new Dictionary<string, DesktopProgram>(StringComparer.OrdinalIgnoreCase);
        foreach (var hive in UninstallKeys) {
            IReadOnlyList<string> names;
            try {
                // Only InvalidOperationException skips a hive; any other failure from the reader
                // propagates out of Read.
                names = registry.GetSubKeyNames(hive);
            } catch (InvalidOperationException) {
                continue; // That hive simply is not there on this flavour — no per-user installs on this profile, say.
            }

            foreach (var name in names) {
                var program = ReadEntry(registry, hive.Child(name), name);
                if (program is not null) {
                    byIdentity.TryAdd($"{program.Name}\0{program.Version ?? ""}", program);
                }
            }
        }

        var list = new List<DesktopProgram>();
        // Sorted after merging, by the current culture ignoring case, so the order can differ
        // between UI languages.
        list.AddRange(byIdentity.Values.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase));
        return list.AsReadOnly();
    }

    // One sub-key of the ledger, or null where it stops being a program worth showing: no display name of its own,
    // a patch, and the component Settings tucks away rather than presents.
    private static DesktopProgram? ReadEntry(IRegistryReader registry, RegistryPath key, string subKeyName) {
        // A value that is empty or only whitespace counts as absent, and kept text is trimmed. Any
        // value type other than REG_SZ or REG_EXPAND_SZ also reads as absent.
        static string? Text(IRegistryReader registry, RegistryPath key, string name) => registry.Read(key, name).Value switch {
            RegistryValue.Str s when s.Value.Trim().Length > 0 => s.Value.Trim(),
            RegistryValue.ExpandStr s when s.Value.Trim().Length > 0 => s.Value.Trim(),
            _ => null,
        };
        static uint? Dword(IRegistryReader registry, RegistryPath key, string name) =>
            registry.Read(key, name).Value is RegistryValue.DWord d ? d.Value : null;

        var name = Text(registry, key, "DisplayName");
        if (name is null) {
            return null;
        }
        // Only exactly 1 hides the entry; a missing value, another number or a non-DWORD value
        // keeps it.
        if (Dword(registry, key, "SystemComponent") == 1u) {
            return null;
        }
        if (Text(registry, key, "ParentKeyName") is not null || Text(registry, key, "ParentDisplayName") is not null) {
            return null; // Hangs under another entry, as an option of it — Settings draws it no row of its own.
        }

        var releaseType = Text(registry, key, "ReleaseType");
        if (releaseType is not null && HiddenReleaseTypes.Any(h => releaseType.Equals(h, StringComparison.OrdinalIgnoreCase))) {
            return null;
        }

        // A product code only when the flag is 1 and the sub-key name itself parses as a GUID;
        // otherwise the entry is treated as not MSI.
        var msi = Dword(registry, key, "WindowsInstaller") == 1u && Guid.TryParse(subKeyName, out var product) ? product : (Guid?)null;
        // MSI products stay even without uninstall strings, since the product code is enough to
        // act on them.
        if (msi is null && Text(registry, key, "UninstallString") is null && Text(registry, key, "QuietUninstallString") is null) {
            return null; // Neither a route in nor an uninstaller behind it — there is nothing an admin could do about it.
        }

        return new DesktopProgram(
            Name: name,
            Publisher: Text(registry, key, "Publisher"),
            Version: Text(registry, key, "DisplayVersion"),
            Installed: ParseInstallDate(Text(registry, key, "InstallDate")),
            SizeKilobytes: Dword(registry, key, "EstimatedSize") is { } kb and > 0 ? kb : null,
            IconPath: ProgramPaths.FromDisplayIcon(Text(registry, key, "DisplayIcon")),
            MsiProductCode: msi);
    }

    // "20240117" — eight characters or none; out of shape is as good as absent.
    private static DateOnly? ParseInstallDate(string? raw) =>
        raw is { Length: 8 }
        && int.TryParse(raw.AsSpan(0, 4), out var year)
        && int.TryParse(raw.AsSpan(4, 2), out var month)
        && int.TryParse(raw.AsSpan(6, 2), out var day)
        && year is >= 1990 and <= 2100 && month is >= 1 and <= 12 && day >= 1 && day <= DateTime.DaysInMonth(year, month)
            ? new DateOnly(year, month, day)
            : null;
}
