using GarteVia.Core.Debloat;

namespace GarteVia.Tests.Fakes;

/// <summary>The Windows apps installed for the signed-in account; Windows removes any it is asked to.</summary>
public sealed class FakeAppPackages(params InstalledPackage[] installed) : IAppPackages
{
    public List<InstalledPackage> Installed { get; } = [.. installed];

    public IReadOnlyList<InstalledPackage> ListForCurrentUser() => Installed;

    /// <summary>Runs after each removal, for a test that cancels part way.</summary>
    public Action? AfterRemove { get; init; }

    public bool RemoveForCurrentUser(string packageFullName)
    {
        var removed = Installed.RemoveAll(p => p.PackageFullName == packageFullName) > 0;
        AfterRemove?.Invoke();
        return removed;
    }
}
