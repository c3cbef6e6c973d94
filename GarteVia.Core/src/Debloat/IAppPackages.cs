namespace GarteVia.Core.Debloat;

/// <summary>The Store app packages installed for the signed-in user.</summary>
public interface IAppPackages
{
    IReadOnlyList<InstalledPackage> ListForCurrentUser();

    /// <summary>Removes the package for the current account only; false when Windows refused.</summary>
    bool RemoveForCurrentUser(string packageFullName);
}
