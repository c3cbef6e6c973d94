using GarteVia.Core.Abstractions;
using GarteVia.Core.Actions;
using GarteVia.Core.Localization;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Cleaning;

/// <summary>The cleaner's one-shot actions: everything that is only worth doing once, and so does not
/// fit Tweak → Plan → Execute.</summary>
public static class CleanerTargets
{
    public static IReadOnlyList<IOneShotAction> All(
        IFileReader files,
        IFileWriter writer,
        IKnownFolders folders,
        IServicingState servicing,
        TimeProvider time,
        UpdateCacheEnvironment updates,
        IRecycleBin bin)
    {
        // This instance is handed to the update-cache action, while Create builds its own through
        // the same factory, so both get equivalent walker, guard and service check but not the
        // same objects.
        var services = Services(files, writer, folders, servicing, time);
        var targets = Create(files, writer, folders, servicing, time);

        // Two slots past the targets: the Windows Update cache and the recycle bin always come
        // last, in that order. With no targets the array is just those two.
        var actions = new IOneShotAction[targets.Count + 2];
        var i = 0;
        foreach (var target in targets)
        {
            actions[i] = target;
            i++;
        }

        // Built from the walker and guard the targets use, so the update cache is planned and
        // cleaned under the same rules.
        actions[i] = new WindowsUpdateCacheAction(updates, services);
        i++;
        actions[i] = new RecycleBinAction(bin);

        return actions;
    }

    /// <summary>The plumbing every target is built from.</summary>
    /// <remarks>
    /// Exposed on its own so the Windows Update cache, which stands outside the list, plans and cleans
    /// through exactly the same walker, path guard and service check as the targets themselves.
    /// </remarks>
    public static CleanerServices Services(
        IFileReader files,
        IFileWriter writer,
        IKnownFolders folders,
        IServicingState servicing,
        TimeProvider time) =>
        new(files, new CleanupPathGuard(files, folders), new CleanerWalker(files, writer, time), servicing);

    /// <summary>The cleaner's targets.</summary>
    /// <remarks>
    /// <paramref name="folders"/> is the process's own; the current user's profile is found through
    /// <see cref="IKnownFolders.InteractiveUser"/>, so a UAC'd process still cleans the person at the
    /// console.
    /// </remarks>
    public static IReadOnlyList<CleanerTarget> Create(
        IFileReader files,
        IFileWriter writer,
        IKnownFolders folders,
        IServicingState servicing,
        TimeProvider time)
    {
        // Every target shares this one set of services, so they all walk and guard paths the same
        // way.
        var services = Services(files, writer, folders, servicing, time);
        // Null when no interactive user is found; each per-user path list below then yields
        // nothing instead of falling back to the process's own profile.
        var user = folders.InteractiveUser;

        return
        [
            new CleanerTarget(
                id: "clean.user-temp",
                name: Loc.T("Your temporary files"),
                description: Loc.T("Leftovers in your user TEMP folder that apps didn't delete. Anything changed in the last 24 hours, or in use, is kept."),
                risk: Risk.Safe,
                perUser: true,
                roots: () => user is not null ? UserTemp(user) : [],
                services: services),

            new CleanerTarget(
                id: "clean.windows-temp",
                name: Loc.T("Windows temporary files"),
                description: Loc.T("Leftovers in Windows' own Temp folder. Anything changed in the last 24 hours, or in use, is kept."),
                risk: Risk.Safe,
                perUser: false,
                roots: () => [folders.Windows.Append("Temp")],
                services: services),

            new CleanerTarget(
                id: "clean.shader-cache",
                name: Loc.T("GPU shader caches"),
                description: Loc.T("DirectX shader cache folders from Windows, NVIDIA and AMD found on this PC."),
                risk: Risk.Moderate,
                perUser: true,
                roots: () => user is not null ? ShaderCaches(user) : [],
                services: services,
                note: Loc.T("Games stutter briefly the first time you play them again while the cache rebuilds.")),

            new CleanerTarget(
                id: "clean.browser-cache",
                name: Loc.T("Browser caches (Chrome, Edge, Firefox)"),
                description: Loc.T("Saved copies of web pages and images. Your history, passwords, cookies and sign-ins are not touched. Close your browser first: files in use are kept."),
                risk: Risk.Safe,
                perUser: true,
                roots: () => user is not null ? BrowserCaches(files, user) : [],
                services: services,
                note: Loc.T("Websites load a little slower the first time you visit them again.")),

            new CleanerTarget(
                id: "clean.crash-reports",
                name: Loc.T("Crash dumps and error reports"),
                description: Loc.T("Memory dumps and error reports Windows and apps saved after crashes."),
                risk: Risk.Safe,
                perUser: false,
                roots: () => CrashReports(folders, user),
                services: services,
                note: Loc.T("If you're troubleshooting crashes with support, keep these until they've seen them.")),

            new CleanerTarget(
                id: "clean.delivery-optimization",
                name: Loc.T("Delivery Optimization cache"),
                description: Loc.T("Update pieces Windows kept to share with other PCs. Windows downloads them again if it needs them."),
                risk: Risk.Safe,
                perUser: false,
                roots: () => [folders.Windows.Append("ServiceProfiles").Append("NetworkService")
                    .Append("AppData").Append("Local").Append("Microsoft").Append("Windows")
                    .Append("DeliveryOptimization").Append("Cache")],
                services: services),

            // Display driver installers unpack here and never tidy up after themselves.
            new CleanerTarget(
                id: "clean.driver-installers",
                name: Loc.T("Graphics driver installer leftovers"),
                description: Loc.T("Files NVIDIA and AMD driver installers unpack and leave behind (C:\\NVIDIA, C:\\AMD). The installed drivers aren't affected."),
                risk: Risk.Safe,
                perUser: false,
                roots: () => DriverLeftovers(files, folders),
                services: services),

            new CleanerTarget(
                id: "clean.thumbnails",
                name: Loc.T("Thumbnail cache"),
                description: Loc.T("Small pictures File Explorer saves for folders of photos and videos. They are made again when needed."),
                risk: Risk.Safe,
                perUser: true,
                roots: () => user is null
                    ? []
                    : [user.LocalAppData.Append("Microsoft").Append("Windows").Append("Explorer")],
                services: services,
                note: Loc.T("File Explorer keeps some of these open, so part of the cache may only be removed after a restart.")),

            new CleanerTarget(
                id: "clean.launcher-caches",
                name: Loc.T("Game launcher caches and logs"),
                description: Loc.T("Web caches, logs and crash dumps of Steam and the Epic Games Launcher. Games, saves and settings are never touched."),
                risk: Risk.Safe,
                perUser: false,
                roots: () => LauncherCaches(folders, user),
                services: services),

            // Prefetch helps a program's second launch onwards – mostly game launchers and utilities – not
            // a game's frame rate, so it's a cleanup with an honest downside, not an FPS tweak.
            new CleanerTarget(
                id: "clean.prefetch",
                name: Loc.T("Prefetch"),
                description: Loc.T("Windows' notes on how programs start, used to start them faster. Windows rebuilds them as you use the PC."),
                risk: Risk.Moderate,
                perUser: false,
                roots: () => [folders.Windows.Append("Prefetch")],
                services: services,
                note: Loc.T("What can happen: apps and games open slower for the first few launches. No FPS gain."))
        ];
    }

    /// <remarks>
    /// Only a TEMP that looks like one: the default under LocalAppData, or a folder named <c>Temp</c> or
    /// <c>Tmp</c>. A TEMP pointed at any other folder is not listed.
    /// </remarks>
    private static IReadOnlyList<WinPath> UserTemp(UserProfilePaths user)
    {
        // Accepts the default LocalAppData\Temp or any folder whose last segment is Temp or Tmp,
        // ignoring case. A TEMP set to, say, D:\Work would otherwise have its whole contents
        // offered for removal.
        return user.Temp.Equals(user.LocalAppData.Append("Temp")) ||
               user.Temp.Name.Equals("Temp", StringComparison.OrdinalIgnoreCase) ||
               user.Temp.Name.Equals("Tmp", StringComparison.OrdinalIgnoreCase)
            ? [user.Temp]
            : [];
    }

    private static IReadOnlyList<WinPath> BrowserCaches(IFileReader files, UserProfilePaths user)
    {
        var paths = new List<WinPath>();

        // Chromium: one folder per profile, "Default" or "Profile n". The system profiles
        // (Guest Profile, Snapshot Server, ...) aren't listed.
        WinPath[] chromium =
        [
            user.LocalAppData.Append("Google").Append("Chrome").Append("User Data"),
            user.LocalAppData.Append("Microsoft").Append("Edge").Append("User Data")
        ];

        // A browser that isn't installed has no User Data folder; Folders then returns nothing and
        // that browser adds no paths.
        foreach (var root in chromium)
        {
            // The name match is ordinal and case-sensitive, so "Profile 1" matches but "profile 1"
            // or "Guest Profile" does not.
            foreach (var profile in Folders(files, root)
                         .Where(p => p.Name == "Default" || p.Name.StartsWith("Profile ", StringComparison.Ordinal)))
            {
                // Only these three cache folders per profile are listed; history, cookies and
                // login data sit beside them and are never included.
                paths.Add(profile.Append("Cache"));
                paths.Add(profile.Append("Code Cache"));
                paths.Add(profile.Append("GPUCache"));
            }
        }

        // Firefox keeps its cache apart from its profiles, under the local app data folder.
        paths.AddRange(Folders(files, user.LocalAppData.Append("Mozilla").Append("Firefox").Append("Profiles"))
            .Select(p => p.Append("cache2")));

        return paths;
    }

    /// <remarks>
    /// Where Windows and the apps themselves leave dumps and reports.
    /// </remarks>
    private static IReadOnlyList<WinPath> CrashReports(IKnownFolders folders, UserProfilePaths? user)
    {
        // ReportArchive and ReportQueue are listed, other folders under WER are not.
        var wer = folders.ProgramData.Append("Microsoft").Append("Windows").Append("WER");

        List<WinPath> paths =
        [
            wer.Append("ReportArchive"),
            wer.Append("ReportQueue"),
            folders.Windows.Append("Minidump")
        ];

        // The per-user dump folder is added only when an interactive user is known; the
        // machine-wide folders are listed regardless.
        paths.AddRange(user is null ? [] : [user.LocalAppData.Append("CrashDumps")]);

        return paths;
    }

    /// <remarks>
    /// NVIDIA and AMD installers unpack their payload at the root of the system drive and leave it there.
    /// </remarks>
    private static IReadOnlyList<WinPath> DriverLeftovers(IFileReader files, IKnownFolders folders)
    {
        // The system drive's root is taken from the Windows folder, so a Windows install on D:
        // looks for D:\NVIDIA and D:\AMD.
        var root = WinPath.Parse(folders.Windows.Root);

        List<WinPath> paths =
        [
            root.Append("NVIDIA").Append("DisplayDriver")
        ];

        // The installer folders under C:\AMD are what's left over.
        paths.AddRange(Folders(files, root.Append("AMD")));

        return paths;
    }

    /// <remarks>
    /// Only what is safe to drop while the launcher is closed: web caches, logs and crash dumps.
    /// Never <c>steamapps</c> or anything in the Epic install folder.
    /// </remarks>
    private static IReadOnlyList<WinPath> LauncherCaches(
        IKnownFolders folders,
        UserProfilePaths? user)
    {
        // Steam itself is the 32-bit install, so it sits under "Program Files (x86)" even on an x64 box.
        var steam = WinPath.Parse(folders.ProgramFiles.Value + " (x86)").Append("Steam");

        // The paths are listed whether or not Steam is installed there; a missing folder is left
        // to the walker.
        List<WinPath> paths =
        [
            // These grow without limit, and the launcher rebuilds them.
            steam.Append("appcache").Append("httpcache"),
            steam.Append("logs"),
            steam.Append("dumps")
        ];

        // Epic's folders exist only per user, so with no interactive user only the Steam paths
        // remain.
        paths.AddRange(user is null ? [] : new[]
        {
            user.LocalAppData.Append("EpicGamesLauncher").Append("Saved").Append("Logs"),
            user.LocalAppData.Append("EpicGamesLauncher").Append("Saved").Append("webcache"),
            user.LocalAppData.Append("EpicGamesLauncher").Append("Saved").Append("webcache_4147")
        });

        return paths;
    }

    /// <remarks>
    /// The folders directly under <paramref name="parent"/>, or none if it isn't a folder or can't be read.
    /// </remarks>
    private static IEnumerable<WinPath> Folders(IFileReader files, WinPath parent)
    {
        try
        {
            var dir = files.GetEntry(parent);
            // A missing parent, a file, or any other non-directory entry gives an empty list
            // rather than an error.
            if (dir is not { Kind: FsEntryKind.Directory })
            {
                return [];
            }

            // A junction under a profile can point anywhere, so links are skipped.
            return files.ListChildren(parent)
                .Where(e => e.Kind == FsEntryKind.Directory && !e.IsReparsePoint)
                .Select(e => e.Path)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable parent counts as empty, so one locked profile folder never stops the
            // whole list from being built.
            return [];
        }
    }

    /// <remarks>
    /// The shader cache folders Windows, NVIDIA and AMD keep under the user's profile.
    /// </remarks>
    private static IReadOnlyList<WinPath> ShaderCaches(UserProfilePaths user)
    {
        // LocalLow has no property of its own here, so it is built from the profile root; this
        // assumes the default AppData location.
        var localLow = user.Profile.Append("AppData").Append("LocalLow");
        var local = user.LocalAppData;

        return
        [
            local.Append("D3DSCache"),
            local.Append("NVIDIA").Append("DXCache"),
            localLow.Append("NVIDIA").Append("PerDriverVersion").Append("DXCache"),
            local.Append("AMD").Append("DxCache"),
            local.Append("AMD").Append("DxcCache")
        ];
    }
}
