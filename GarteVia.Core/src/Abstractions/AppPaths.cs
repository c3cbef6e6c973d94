namespace GarteVia.Core.Abstractions;

/// <summary>
/// The files and folders GarteVia owns under <c>%ProgramData%\GarteVia</c>, and under the logged-in user's
/// own profile for the per-user ones (<see cref="CrosshairTrayChanges"/>, <see cref="CrosshairTrayNoticeShown"/>).
/// </summary>
/// <remarks>
/// <para>
/// The machine-wide locations derive from <see cref="IKnownFolders.ProgramData"/> rather than being hard-coded, so
/// the same code works when the elevated worker runs as SYSTEM (whose <c>ProgramData</c> is the same folder). A
/// per-user path may be <see langword="null"/> when there is no interactive user to resolve one from.
/// </para>
/// <para>
/// Paths must pass <see cref="IsOwnData"/> before anything is removed out of them.
/// </para>
/// </remarks>
/// <param name="folders">Resolver for the machine's known folders.</param>
public sealed class AppPaths(IKnownFolders folders)
{
    /// <summary>The app's root data folder, <c>%ProgramData%\GarteVia</c>.</summary>
    public WinPath Root => folders.ProgramData.Append("GarteVia");

    /// <summary>The root of all backups.</summary>
    public WinPath Backups => Root.Append("backups");

    /// <summary>Backups of individual files.</summary>
    public WinPath BackupFiles => Backups.Append("files");

    /// <summary>Backups of NVIDIA profile settings — a separate location so revert can find and restore them.</summary>
    public WinPath NvidiaProfileBackups => Backups.Append("nvidia");

    /// <summary>The log folder.</summary>
    public WinPath Logs => Root.Append("logs");

    /// <summary>Run reports.</summary>
    public WinPath Reports => Root.Append("reports");

    /// <summary>Saved profiles.</summary>
    public WinPath Profiles => Root.Append("profiles");

    /// <summary>The settings file.</summary>
    public WinPath Settings => Root.Append("settings.json");

    /// <summary>The stored licence file.</summary>
    public WinPath Licence => Root.Append("licence.json");

    /// <summary>The results the ping runner remembered between runs.</summary>
    public WinPath PingHistory => Root.Append("ping-history.json");

    /// <summary>The timer results remembered between runs.</summary>
    public WinPath TimerHistory => Root.Append("timer-history.json");

    /// <summary>The record of packages Remove Apps has uninstalled.</summary>
    public WinPath RemovedApps => Root.Append("removed-apps.json");

    /// <summary>When each fixed drive was last optimised.</summary>
    public WinPath DriveOptimisation => Root.Append("drive-optimisation.json");

    /// <summary>The record of what the last Quick Optimise did.</summary>
    public WinPath QuickOptimise => Root.Append("quick-optimise.json");

    /// <summary>Which apps Game Boost has paused, remembered so they can be put back afterwards.</summary>
    public WinPath GameBoostState => Root.Append("game-boost.json");

    /// <summary>The service's own record of the Game Boost picks (which apps and services to pause).</summary>
    public WinPath GameBoostSettings => Root.Append("game-boost-settings.json");

    /// <summary>The downloaded wallpapers.</summary>
    public WinPath Wallpapers => Root.Append("wallpapers");

    /// <summary>The update state file.</summary>
    public WinPath UpdateState => Root.Append("update-state.json");

    /// <summary>The update state file used for test runs.</summary>
    public WinPath UpdateTestState => Root.Append("update-state-test.json");

    /// <summary>Where downloaded updates are kept.</summary>
    public WinPath Updates => Root.Append("updates");

    /// <summary>The remembered measurements, kept under the root.</summary>
    public WinPath Measurements => Root.Append("measurements.json");

    /// <summary>Downloaded crosshair image sets.</summary>
    public WinPath CrosshairImages => Root.Append("crosshair-images");

    /// <summary>Backup of the version 1.8 crosshair data.</summary>
    public WinPath CrosshairBackup => Root.Append("crosshairs-1.8.json");

    /// <summary>Backup of the V3 crosshair data.</summary>
    public WinPath CrosshairBackupV3 => Root.Append("crosshairs-v3.json");

    /// <summary>
    /// The logged-in user's record of crosshair changes the tray reports. <see langword="null"/> when there is no
    /// interactive user. Per user by design: two users on one machine should each be told about their own changes.
    /// </summary>
    public WinPath? CrosshairTrayChanges => folders.InteractiveUser is { } user ? user.LocalAppData.Append("GarteVia").Append("crosshair-tray.json") : null;

    /// <summary>
    /// Flag file for "this user has been told about the tray". Its existence is the whole record — there is nothing to
    /// parse.
    /// </summary>
    public WinPath? CrosshairTrayNoticeShown => folders.InteractiveUser is { } user ? user.LocalAppData.Append("GarteVia").Append("crosshair-tray-notice") : null;

    /// <summary>
    /// The logged-in user's record of the last season greeting. <see langword="null"/> when there is no interactive
    /// user. Per user like <see cref="CrosshairTrayChanges"/>.
    /// </summary>
    public WinPath? SeasonGreeting => folders.InteractiveUser is { } user ? user.LocalAppData.Append("GarteVia").Append("season-greeting") : null;

    /// <summary>The tools folder.</summary>
    public WinPath Tools => Root.Append("tools");

    /// <summary>
    /// Where the downloaded wallpaper named <paramref name="name"/> is kept under <paramref name="root"/>.
    /// </summary>
    public static WinPath WallpaperFile(WinPath root, string name) => root.Append("wallpapers").Append($"{name}.jpg");

    /// <summary>
    /// Whether <paramref name="path"/> is the app's own data, and so safe to delete out of.
    /// </summary>
    /// <remarks>
    /// Prefix only.
    /// </remarks>
    public bool IsOwnData(WinPath path) => path.IsUnder(Root);
}
