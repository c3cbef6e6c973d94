using GarteVia.Core.Abstractions;
using GarteVia.Core.Localization;

namespace GarteVia.Core.Cleaning;

/// <summary>Decides whether a folder may be cleaned at all.</summary>
public sealed class CleanupPathGuard(IFileReader files, IKnownFolders folders)
{
    /// <summary>
    /// The folder to clean, or why it may not be cleaned. A folder that isn't there passes: there is
    /// simply nothing in it.
    /// </summary>
    public (WinPath? Folder, string? Reason) Check(WinPath path)
    {
        // A drive root, or a folder that holds Windows, the programs or a profile, is never emptied.
        if (path.Parent is null || Protected().Any(p => p.IsUnder(path)))
            return (null, Loc.T("it holds Windows, programs or personal files"));

        // A link can point anywhere, so what it points at is never walked.
        var entry = files.GetEntry(path);
        if (entry is { IsReparsePoint: true })
            return (null, Loc.T("it is a link to another folder"));
        if (entry is { Kind: not FsEntryKind.Directory })
            return (null, Loc.T("it is not a folder"));

        return (path, null);
    }

    private IEnumerable<WinPath> Protected()
    {
        yield return folders.Windows;
        yield return folders.ProgramFiles;
        yield return folders.ProgramData;
        if (folders.InteractiveUser is not { } user) yield break;
        yield return user.Profile;
        yield return user.LocalAppData;
        yield return user.RoamingAppData;
        if (user.Documents is { } documents) yield return documents;
    }
}
