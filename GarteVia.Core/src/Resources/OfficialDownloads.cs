using GarteVia.Core.Abstractions;
using GarteVia.Core.Localization;

namespace GarteVia.Core.Resources;

/// <summary>
/// Downloads a catalogue file from an allow-listed HTTPS host and saves it under a unique name in
/// the account's Downloads folder. It then checks the file against the publisher the catalogue
/// promised. A file that fails the signature check is deleted before the caller hears about it,
/// and so is a half-finished one. Nothing in this class starts what it downloaded. An item that
/// doesn't pass <see cref="DownloadItem.CanDownload"/> is answered with the publisher's own page.
/// </summary>
public sealed class OfficialDownloads(
    IHttpDownloader http,
    ISignatureVerifier signatures,
    IDownloadFolder folder)
{
    /// <summary>No published installer is near this.</summary>
    public const long MaxBytes = 1L << 30;

    public async Task<DownloadOutcome> DownloadAsync(
        DownloadItem item, IProgress<long>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(item);

        // Not downloadable: hand it to the publisher's own page; nothing reaches the network from here.
        if (!item.CanDownload || !item.IsAllowed(item.DownloadUrl!))
            return new DownloadOutcome(
                false,
                Loc.T($"{Loc.T(item.Name)} has no direct official download. Opening the official website instead."),
                null,
                item.Website);

        // A null folder means the Downloads folder can't be used, as the message says; the user
        // gets the website instead of a file elsewhere.
        var downloads = folder.Folder;
        if (downloads is null)
            return new DownloadOutcome(false,
                Loc.T("Your Downloads folder can't be used while Combo's Tweaks runs as a different account."),
                null, item.Website);

        // Without a free name after 98 tries, the last candidate (stem (99)) is returned even if
        // it exists; every other collision gets the next free number, so a file the user already
        // had is not picked on the first tries.
        var saveTo = Unique(downloads.Value, item.FileName!);
        try
        {
            // The allow-list is passed on, not just used above, so the downloader can check each
            // host it is sent to against the same rule as the first URL.
            await http.DownloadAsync(item.DownloadUrl!, item.IsAllowed, saveTo, MaxBytes, progress,
                cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The half-written file is removed before the cancellation is passed on unchanged, so
            // the caller still sees it as a cancellation, not a failure.
            TryDelete(saveTo);
            throw;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            TryDelete(saveTo);
            return new DownloadOutcome(false,
                Loc.T($"The download didn't finish ({ex.Message}). Nothing was kept. Opening the official website instead."),
                null, item.Website);
        }

        // Runs only on a finished file; a throwing downloader never reaches this point.
        var check = signatures.Verify(saveTo);
        // Both conditions must hold: a valid signature from another signer is refused as well, and
        // the publisher names are compared case-sensitively.
        if (!check.IsTrusted || !string.Equals(check.Publisher, item.Publisher, StringComparison.Ordinal))
        {
            TryDelete(saveTo);
            var who = check.Publisher ?? Loc.T("nobody");
            return new DownloadOutcome(false,
                check.IsTrusted
                    ? Loc.T($"The file was deleted because it's signed by \"{who}\", not \"{item.Publisher}\". Opening the official website instead.")
                    : Loc.T("The file was deleted because its digital signature isn't valid. Opening the official website instead."),
                null, item.Website);
        }

        // Verified, and left where it is: nothing is started.
        return new DownloadOutcome(true,
            Loc.T($"Saved to {saveTo.Value}. Signed by {check.Publisher} (checked). It hasn't been started: open it yourself when you're ready."),
            saveTo, null);
    }

    private WinPath Unique(WinPath downloads, string name)
    {
        var candidate = downloads.Append(name);
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        // Numbering starts at 2, as in "setup.exe", "setup (2).exe", "setup (3).exe".
        for (var n = 2; folder.Exists(candidate) && n < 100; n++)
            candidate = downloads.Append($"{stem} ({n}){extension}");
        return candidate;
    }

    private void TryDelete(WinPath file)
    {
        // Cleanup failures are swallowed so they never hide the outcome or the exception the
        // caller was about to get.
        try { if (folder.Exists(file)) folder.Delete(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
