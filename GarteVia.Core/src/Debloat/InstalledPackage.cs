using GarteVia.Core.Apps;

namespace GarteVia.Core.Debloat;

/// <summary>
/// One installed app package.
/// </summary>
public sealed record InstalledPackage(
    string Name,
    string PackageFullName,
    string PackageFamilyName,
    bool NonRemovable,
    bool IsFramework,
    bool IsSystem,
    string? InstallLocation = null)
{
    /// <summary>
    /// Where the icon for this package is taken from.
    /// </summary>
    public string IconSource => ProgramPaths.ForPackage(PackageFamilyName, InstallLocation);
}
