namespace GarteVia.Core.Abstractions;

/// <summary>The machine's known folders, resolved by the platform.</summary>
public interface IKnownFolders
{
    /// <summary><c>%ProgramData%</c>.</summary>
    WinPath ProgramData { get; }

    /// <summary><c>%ProgramFiles%</c>.</summary>
    WinPath ProgramFiles { get; }

    /// <summary><c>%WINDIR%</c>.</summary>
    WinPath Windows { get; }

    /// <summary>The signed-in user's profile folders, even when this process runs as another account; null when nobody is signed in.</summary>
    UserProfilePaths? InteractiveUser { get; }
}
