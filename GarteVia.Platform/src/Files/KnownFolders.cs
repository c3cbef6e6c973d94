using Microsoft.Win32;
using GarteVia.Core.Abstractions;

namespace GarteVia.Platform.Files;

/// <summary>
/// The machine's folders, and the signed-in user's. With <paramref name="userMismatch"/> set this
/// process runs as another account than the session's user, so that user's folders are read from
/// their profile and registry hive instead of this process's environment.
/// </summary>
public sealed class KnownFolders(bool userMismatch) : IKnownFolders
{
    private const string ProfileList = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\";
    private const string ShellFolders = @"\Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders";

    private readonly Lazy<UserProfilePaths?> _user = new(() => userMismatch ? SessionUser() : OwnUser());

    public WinPath ProgramData => WinPath.Parse(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));

    public WinPath ProgramFiles => WinPath.Parse(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));

    public WinPath Windows => WinPath.Parse(Environment.GetFolderPath(Environment.SpecialFolder.Windows));

    public UserProfilePaths? InteractiveUser => _user.Value;

    private static UserProfilePaths? OwnUser()
    {
        // A service account has no profile folders, so nobody counts as signed in.
        if (!WinPath.TryParse(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), out var profile)) return null;
        return new UserProfilePaths(profile,
            WinPath.Parse(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)),
            WinPath.Parse(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)),
            WinPath.Parse(Path.GetTempPath()))
        {
            Documents = WinPath.TryParse(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), out var documents) ? documents : null,
        };
    }

    private static UserProfilePaths? SessionUser()
    {
        if (Files.InteractiveUser.Find() is not { } user) return null;
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var entry = machine.OpenSubKey(ProfileList + user.Sid);
        if (!WinPath.TryParse(Environment.ExpandEnvironmentVariables(entry?.GetValue("ProfileImagePath") as string ?? string.Empty), out var profile))
            return null;

        // The user's hive is loaded while they are signed in; a folder moved elsewhere (Documents
        // into OneDrive, say) is only found there, and the default place is the fallback.
        using var users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
        using var folders = users.OpenSubKey(user.Sid + ShellFolders);
        using var environment = users.OpenSubKey(user.Sid + @"\Environment");
        WinPath Folder(RegistryKey? key, string name, string fallback)
        {
            var text = key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
            return WinPath.TryParse(Environment.ExpandEnvironmentVariables(
                (text ?? string.Empty).Replace("%USERPROFILE%", profile.Value, StringComparison.OrdinalIgnoreCase)), out var path)
                ? path
                : profile.Append(fallback);
        }

        return new UserProfilePaths(profile,
            Folder(folders, "Local AppData", @"AppData\Local"),
            Folder(folders, "AppData", @"AppData\Roaming"),
            Folder(environment, "TEMP", @"AppData\Local\Temp"))
        {
            Documents = Folder(folders, "Personal", "Documents"),
        };
    }
}
