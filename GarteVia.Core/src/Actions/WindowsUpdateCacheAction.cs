using GarteVia.Core.Abstractions;
using GarteVia.Core.Cleaning;
using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Actions;

/// <summary>
/// Windows keeps the update payload it has already installed (SoftwareDistribution\Download).
/// Removing it is safe: Windows re-downloads whatever it still needs. It is still a deliberate
/// one in the wizard rather than something that runs quietly, because an update in the middle of a
/// download, or a reboot waiting to happen, is exactly when this folder is mid-use.
///
/// A downloaded feature update is treated as a reason not to clean the folder.
/// </summary>
public sealed class WindowsUpdateCacheAction : IOneShotAction {

  public string Id => "clean.windows-update-cache";
  public string Name => Loc.T("Windows Update download cache");

  public string Description => Loc.T(
    "Update files Windows has already installed. Windows downloads anything it still needs again.");

  public Risk Risk => Risk.Moderate;

  public bool PerUser => false;

  /// <summary>
  /// What has to be stopped before the folder can be cleaned.
  /// </summary>
  private static readonly string[] Services = ["wuauserv", "bits"];

  private readonly UpdateCacheEnvironment _env;
  private readonly CleanerServices _services;

  public WindowsUpdateCacheAction(UpdateCacheEnvironment env, CleanerServices services) {
    _env = env;
    _services = services;
  }

  public Applicability IsApplicable(GarteVia.Core.SystemModel.SystemInfo system)
    => Applicability.Yes;

  /// <summary>
  /// The reason this can't run right now, or null when it can.
  ///
  /// Deleting the folder while TrustedInstaller is writing to it, or while a reboot is waiting to
  /// finish an update, corrupts the update servicing store. That is not a recoverable file, it is
  /// the operating system, so these refuse rather than proceed.
  /// </summary>
  private string? Blocker() {
    // The checks run in order and the first match is the message shown, so the busy and reboot
    // states win over metered or staged-update reasons.
    if (_services.Servicing.InstallerBusy)
      return Loc.T("Windows is installing something right now. Try again later.");
    if (_services.Servicing.RebootPending)
      return Loc.T("Windows is waiting for a restart to finish an update. Restart first.");
    if (_env.Services.IsRunning("TrustedInstaller"))
      return Loc.T("Windows Modules Installer is busy. Try again later.");
    // A staged feature update still needs its files; leave the cache untouched then.
    if (_env.Facts.FeatureUpdateStaged)
      return Loc.T("A Windows feature update is downloaded and waiting; its files are kept.");
    // A metered connection blocks the clean because Windows would fetch the removed files again
    // over it.
    if (_env.Facts.OnMeteredConnection)
      return Loc.T("You're on a metered connection: Windows would download several GB again.");

    return null;
  }

  public Task<ActionPlan> PlanAsync(CancellationToken cancellationToken) {
    if (Blocker() is { } blocked)
      return Task.FromResult(new ActionPlan(Id, Name, null, null, [], blocked));

    // The guard resolves the folder or gives a reason; an unresolved folder yields an empty plan
    // that carries that reason.
    var (folder, reason) = _services.Guard.Check(_env.DownloadFolder);
    if (folder is not { } resolved)
      return Task.FromResult(new ActionPlan(Id, Name, null, null, [], Loc.T($"Can't be cleaned: {reason}.")));

    // It can legitimately be empty or absent (fresh install, or Windows cleaned it itself).
    var scanned = _services.Walker.Scan(resolved);
    return Task.FromResult(new ActionPlan(Id, Name, scanned.Bytes, scanned.Files, [resolved.Value]));
  }

  public Task<ActionOutcome> ExecuteAsync(CancellationToken cancellationToken) {
    // Re-checked at the moment of action, not just at planning: an update can start between the two.
    if (Blocker() is { } blocked)
      return Task.FromResult(new ActionOutcome(false, blocked));

    // The guard runs again here because the folder can change between planning and execution.
    var folder = _services.Guard.Check(_env.DownloadFolder).Folder;
    if (folder is not { } resolved)
      return Task.FromResult(new ActionOutcome(false, Loc.T("The download folder can't be cleaned.")));

    // Both services use the same folder. All of them go down first, the folder is removed, and
    // only then do they come back, even if the removal throws partway through.
    var stopped = Services.Where(_env.Services.IsRunning).ToList();
    try {
      foreach (var service in stopped) {
        // If a stop fails, the return sits inside try, so the finally block still restarts
        // whatever was already stopped, and nothing has been deleted.
        if (!_env.Services.Stop(service, TimeSpan.FromSeconds(30)))
          return Task.FromResult(new ActionOutcome(false,
            Loc.T("Windows Update couldn't be paused, so nothing was removed.")));
      }
      // The stillSafe callback lets the walker stop if either service comes back while files are
      // being removed.
      var result = _services.Walker.Clean(resolved, stillSafe: () => Services.All(s => !_env.Services.IsRunning(s)));
      return Task.FromResult(new ActionOutcome(true,
        Loc.T(result.Files,
              $"Removed {result.Files} file, {Bytes.Format(result.Bytes)}.",
              $"Removed {result.Files} files, {Bytes.Format(result.Bytes)}.") +
        (result.InUse > 0 ? " " + Loc.T($"{result.InUse} in use were left alone.") : string.Empty)));
    }
    finally {
      // Only services this action stopped are restarted, and only if they are not already running
      // again; a service that was off beforehand stays off.
      foreach (var service in stopped.Where(s => !_env.Services.IsRunning(s)))
        _env.Services.Start(service);
    }
  }
}
