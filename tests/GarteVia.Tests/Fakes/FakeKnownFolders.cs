using GarteVia.Core.Abstractions;

namespace GarteVia.Tests.Fakes;

/// <summary>The usual Windows folders, with nobody signed in unless a test says who.</summary>
public sealed class FakeKnownFolders : IKnownFolders
{
    public WinPath ProgramData => WinPath.Parse(@"C:\ProgramData");

    public WinPath ProgramFiles => WinPath.Parse(@"C:\Program Files");

    public WinPath Windows => WinPath.Parse(@"C:\Windows");

    public UserProfilePaths? InteractiveUser { get; init; }
}
