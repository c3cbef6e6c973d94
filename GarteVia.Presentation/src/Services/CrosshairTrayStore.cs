using GarteVia.Core.Abstractions;
using GarteVia.Core.Crosshair;

namespace GarteVia.Presentation.Services;

/// <summary>Store used by the tray process: reads of the settings file answer with the crosshair
/// settings the tray wrote to its own file, as long as that file was written against the settings
/// file as it was first read. Writes of the settings file go, wrapped with that fingerprint, to the
/// tray's file; all other writes are dropped, and everything else is read from the preferences store.</summary>
public sealed class CrosshairTrayStore : IAppDataStore
{
    /// <summary>
    /// App answers every read except the settings file; User only ever holds the tray's file.
    /// </summary>
    readonly IAppDataStore App, User;
    readonly WinPath Settings, TrayFile;
    /// <summary>
    /// Null until the settings file is first read; once set it never changes, so later writes stay
    /// tied to that first read.
    /// </summary>
    string? _base;

    /// <summary>Wraps <paramref name="app"/>, the preferences store holding <paramref name="settings"/>,
    /// with <paramref name="user"/>, the store holding <paramref name="trayFile"/>.</summary>
    public CrosshairTrayStore(IAppDataStore app, IAppDataStore user, WinPath settings, WinPath trayFile)
    {
        App = app; User = user; Settings = settings; TrayFile = trayFile;
    }

    /// <summary>Fingerprint of the settings file as first read, cached after the first answer.</summary>
    string Base => _base ??= CrosshairTrayHandoff.Fingerprint(App.ReadAllBytes(Settings) ?? []);

    /// <inheritdoc/>
    public bool Exists(WinPath file) => App.Exists(file);

    /// <inheritdoc/>
    public byte[]? ReadAllBytes(WinPath file)
    {
        // Only the settings file is redirected; every other path reads straight from the
        // preferences store.
        if (file != Settings) return App.ReadAllBytes(file);
        var live = App.ReadAllBytes(Settings);
        // Fixing the fingerprint here, from the same bytes returned, keeps a later Base read from
        // seeing a settings file that changed in between.
        _base ??= CrosshairTrayHandoff.Fingerprint(live ?? []);
        // Falls back to the live settings when the tray file is missing, unreadable or written
        // against another version.
        return Continued() ?? live;
    }

    /// <summary>The settings the tray file wraps, while its fingerprint matches the settings file as
    /// first read; null otherwise or when the file cannot be read.</summary>
    byte[]? Continued()
    {
        // IO and access failures mean no tray changes; other exceptions still propagate.
        try
        {
            // A tray file from a settings file that has since changed is ignored, so stale tray
            // edits never shadow newer settings.
            return CrosshairTrayHandoff.TryUnwrap(User.ReadAllBytes(TrayFile), out var fp, out var settings) && fp == Base
                ? settings : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <inheritdoc/>
    public void WriteAllBytesAtomic(WinPath file, ReadOnlySpan<byte> content)
    {
        // Wrapping with Base lets Adopt later tell whether the main settings file moved on; writes
        // to any other path are dropped on purpose.
        if (file == Settings) User.WriteAllBytesAtomic(TrayFile, CrosshairTrayHandoff.Wrap(Base, content));
    }

    /// <inheritdoc/>
    public IReadOnlyList<WinPath> ListFiles(WinPath directory, string suffix) => App.ListFiles(directory, suffix);

    /// <inheritdoc/>
    public WinPath SetAside(WinPath file) => file;

    /// <inheritdoc/>
    public bool Delete(WinPath file) => false;
}

/// <summary>Takes over the crosshair changes the tray left behind.</summary>
public static class CrosshairTrayChanges
{
    /// <summary>Merges the crosshair settings left in the tray's file into the settings
    /// <paramref name="settings"/> holds, when that file was written against the settings file as it
    /// still is. <paramref name="user"/> is the store holding the tray's file, which is deleted either
    /// way once read. Returns whether a change was saved.</summary>
    public static bool Adopt(SettingsStore settings, IAppDataStore app, IAppDataStore user, AppPaths paths)
    {
        if (settings is null) throw new ArgumentNullException(nameof(settings));
        if (app is null) throw new ArgumentNullException(nameof(app));
        if (user is null) throw new ArgumentNullException(nameof(user));
        if (paths is null) throw new ArgumentNullException(nameof(paths));
        // No configured tray file means there is nothing to adopt.
        if (paths.CrosshairTrayChanges is not { } file) return false;
        try
        {
            var bytes = user.ReadAllBytes(file);
            // A missing file is not deleted because the finally block is not reached yet.
            if (bytes is null) return false;
            try
            {
                // Changes written against a settings file that has changed since are not used.
                byte[]? there;
                // The fingerprint is taken from the settings file as it is now, so edits the main
                // process saved after the tray started cause the tray changes to be discarded.
                if (!CrosshairTrayHandoff.TryUnwrap(bytes, out var fingerprint, out there)
                    || fingerprint != CrosshairTrayHandoff.Fingerprint(app.ReadAllBytes(paths.Settings) ?? [])
                    || SettingsStore.CrosshairIn(there!) is not { } written)
                    return false;
                var current = settings.Load();
                // A null merge means nothing differs, so nothing is saved.
                var crosshair = CrosshairTrayHandoff.Merge(current.Crosshair, written);
                if (crosshair is null) return false;
                settings.Save(current with { Crosshair = crosshair });
                return true;
            }
            finally
            {
                // Deleting in finally means a rejected or unparsable tray file is never tried
                // again.
                user.Delete(file);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }
}
