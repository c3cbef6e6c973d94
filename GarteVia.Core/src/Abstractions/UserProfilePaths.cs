namespace GarteVia.Core.Abstractions;

/// <summary>The folders of one user's profile.</summary>
/// <param name="Profile">The profile's root folder.</param>
/// <param name="LocalAppData">The user's local application data folder.</param>
/// <param name="RoamingAppData">The user's roaming application data folder.</param>
/// <param name="Temp">The user's temporary folder.</param>
public sealed record UserProfilePaths(WinPath Profile, WinPath LocalAppData, WinPath RoamingAppData, WinPath Temp)
{
    /// <summary>The user's Documents folder; <see langword="null"/> when it is not known.</summary>
    public WinPath? Documents { get; init; }
}
