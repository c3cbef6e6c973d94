using System.Globalization;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Engine;
using GarteVia.Core.Localization;

namespace GarteVia.Core.Updates;

/// <summary>
/// Puts the downloaded installer in place and starts it.
/// </summary>
/// <remarks>
/// <para>
/// The running exe is renamed out of the way rather than overwritten, because Windows will not
/// overwrite a running executable; the new build is then copied in under the original name.
/// </para>
/// <para>
/// A folder this process cannot write to (such as a per-machine install) is reported, not worked around.
/// </para>
/// </remarks>
public sealed class UpdateInstaller
{
    /// <summary>The first argument the started copy gets, followed by the token.</summary>
    public const string AfterUpdateFlag = "--after-update";

    private IUpdateFiles files;
    private IUpdateLauncher launcher;
    private IEngineLog log;
    private TimeProvider time;

    /// <param name="files">The file system.</param>
    /// <param name="launcher">How the installer is started.</param>
    /// <param name="log">Where each step is recorded.</param>
    /// <param name="time">Dates the fallback name of the previous copy.</param>
    public UpdateInstaller(IUpdateFiles files, IUpdateLauncher launcher, IEngineLog log, TimeProvider time)
    {
        this.files = files;
        this.launcher = launcher;
        this.log = log;
        this.time = time;
    }

    /// <summary>How long the start may take.</summary>
    public static readonly TimeSpan StartTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// The whole sequence, for the <b>running</b> app.
    /// </summary>
    /// <param name="download">The checked download.</param>
    /// <param name="manifest">What was signed — its <c>Version</c> labels the log lines and messages. The file is checked against it again before use.</param>
    /// <param name="runningVersion">What the running app reports, for the message and the log.</param>
    /// <param name="token">Passed to the started copy right after <see cref="AfterUpdateFlag"/>.</param>
    /// <param name="extraArgs">Arguments appended after the token. <c>null</c> means none.</param>
    /// <param name="cancellationToken">Cancels the start.</param>
    /// <returns>What to show. <see cref="UpdateInstallOutcome.Started"/> means this instance should close.</returns>
    public async Task<UpdateInstallResult> InstallAsync(WinPath download, UpdateManifest manifest, string runningVersion,
        string token, IReadOnlyList<string>? extraArgs, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var exe = files.RunningExe;
        var folder = exe.Parent ?? throw new InvalidOperationException("The running exe has no folder.");
        // The stem drops ".exe" in any case, so "Tweaks.EXE" becomes "Tweaks" and its previous
        // copy "Tweaks.old.exe".
        var stem = exe.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe.Name[..^4] : exe.Name;
        var old = folder.Append(stem + ".old.exe");
        var v = manifest.Version;

        // Checked once more: the file may have changed since it was downloaded.
        if (UpdateFileCheck.Problem(files, download, manifest) is { } wrong)
        {
            log.Warn($"Update {v}: the download isn't the checked one any more ({wrong}). Nothing was changed.");
            return new(UpdateInstallOutcome.NothingChanged, Loc.T($"The download didn't match what Combo's Tweaks signed, so it wasn't used. Nothing was changed, and {runningVersion} keeps working."));
        }
        // This is checked before any rename, so a folder this process can't write to ends with
        // nothing moved.
        if (!files.CanWriteIn(folder))
        {
            log.Warn($"Update {v}: {folder} can't be written to. Nothing was changed.");
            return new(UpdateInstallOutcome.NothingChanged, Loc.T($"Couldn't update in this folder. Download {v} from the website instead. Nothing was changed."));
        }

        // Only one name.old.exe can exist. If the one left by an earlier update can't be deleted,
        // it is moved aside, so the running exe can still take that name.
        if (files.Exists(old) && !TryDelete(old))
        {
            // The previous copy can't be deleted; it is moved aside under a dated name instead.
            var fallback = folder.Append(string.Create(CultureInfo.InvariantCulture, $"{stem}.old-{time.GetUtcNow():yyyyMMddHHmmss}.exe"));
            if (!TryMove(old, fallback, out var fbErr))
            {
                log.Warn($"Update {v}: the previous copy {old} is in use and can't be moved ({fbErr}). Nothing was changed.");
                return new(UpdateInstallOutcome.NothingChanged, Loc.T("The copy kept from the last update is in use. Close every Combo's Tweaks window and try again. Nothing was changed."));
            }
        }

        // Windows won't overwrite a running exe but will rename it. Past this point every failure
        // must rename the previous copy back.
        if (!TryMove(exe, old, out var renErr))
        {
            log.Warn($"Update {v}: {exe} couldn't be renamed ({renErr}). Nothing was changed.");
            return new(UpdateInstallOutcome.NothingChanged, Loc.T($"Couldn't update in this folder. Download {v} from the website instead. Nothing was changed."));
        }
        log.Info($"Update {v}: {exe.Name} renamed to {old.Name}.");

        try
        {
            files.Copy(download, exe);
            // The copy is checked for size and hash again in its final place, so a short or
            // altered write counts as a failure and the previous copy is put back. The version was
            // already checked on the download.
            if (UpdateFileCheck.Problem(files, exe, manifest, checkVersion: false) is { } regressed)
                throw new IOException(regressed);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log.Warn($"Update {v}: putting it in place failed ({e.Message}); putting {runningVersion} back.");
            // Nothing has started yet, so the previous copy is renamed back and the result reads
            // as nothing changed.
            return PutBack(exe, old, folder, v, runningVersion, started: false);
        }
        log.Info($"Update {v}: in place and checked again; starting it.");

        UpdateStartResult child;
        try
        {
            // The started copy gets the flag first, then the token, then any extra arguments, in
            // that order.
            var parts = new List<string> { AfterUpdateFlag, token };
            if (extraArgs is not null) parts.AddRange(extraArgs);

            child = await launcher.StartAndWaitAsync(exe, parts, StartTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            child = new UpdateStartResult(false, e.Message);
        }
        if (child.Started)
        {
            log.Info($"Update {v}: it started ({child.Detail}). {runningVersion} closes; its copy stays as {old.Name}.");
            return new(UpdateInstallOutcome.Started, Loc.T($"{v} started."));
        }
        log.Warn($"Update {v}: it didn't start ({child.Detail}); putting {runningVersion} back.");
        // The new build was in place but did not start; the previous copy is renamed back over it.
        return PutBack(exe, old, folder, v, runningVersion, started: true);
    }

    /// <summary>
    /// Renames the previous copy back over the new one when putting it in place or starting it did not work.
    /// </summary>
    private UpdateInstallResult PutBack(WinPath exe, WinPath old, WinPath folder, string v,
        string runningVersion, bool started)
    {
        try
        {
            // The new copy may be partial or missing, so it is removed only if it exists. Move is
            // then given a free target name.
            if (files.Exists(exe)) files.Delete(exe);
            files.Move(old, exe);
            log.Info($"Update {v}: {runningVersion} is back as {exe.Name}.");
            return started
                ? new(UpdateInstallOutcome.PutBack, Loc.T($"{v} didn't start, so {runningVersion} was put back by itself. Nothing else changed; details are in the log."))
                : new(UpdateInstallOutcome.NothingChanged, Loc.T($"Couldn't put {v} in place, so {runningVersion} stays. Nothing was changed; details are in the log."));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log.Error($"Update {v}: putting {runningVersion} back failed ({e.Message}). By hand: rename {old.Name} to {exe.Name} in {folder}.");
            return new(UpdateInstallOutcome.NeedsHand, Loc.T($"{v} didn't start, and {runningVersion} couldn't be put back by itself. In {folder}, rename {old.Name} to {exe.Name}."));
        }
    }

    private bool TryDelete(WinPath path)
    {
        // Only I/O and access errors count as "can't". Any other exception still propagates.
        try { files.Delete(path); return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    private bool TryMove(WinPath from, WinPath to, out string? why)
    {
        try { files.Move(from, to); why = null; return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { why = e.Message; return false; }
    }
}
