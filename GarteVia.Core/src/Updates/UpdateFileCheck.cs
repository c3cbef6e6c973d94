using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Updates;

/// <summary>
/// Whether a downloaded update file is the one the manifest signed — and still is, to the byte.
/// </summary>
/// <remarks>
/// Size and hash are asserted exactly, because the signed manifest records both. The version is
/// asserted with anything after a <c>+</c> dropped.
/// </remarks>
public static class UpdateFileCheck
{
    /// <summary>
    /// The reason the file is not the one <paramref name="manifest"/> signed, or <see langword="null"/> when it is.
    /// </summary>
    public static string? Problem(IUpdateFiles files, WinPath file, UpdateManifest manifest, bool checkVersion = true)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(manifest);
        // A manifest without a download entry is reported the same way as a file that isn't there.
        if (manifest.Download is not { } download || !files.Exists(file)) return "The download is missing.";

        if (files.Length(file) != download.Bytes)
            return "Its size isn't the one Combo's Tweaks signed.";
        // The hash is compared with ordinal case, so it must match the manifest's spelling
        // exactly, letter case included.
        if (!string.Equals(files.Sha256(file), download.Sha256, StringComparison.Ordinal))
            return "Its SHA-256 isn't the one Combo's Tweaks signed.";
        // The copy placed in the install folder is checked with checkVersion false. Its size and
        // hash match, so its version was already asserted on the download.
        if (!checkVersion) return null;

        // Only the version before any '+' is asserted.
        var stamped = files.ProductVersion(file)?.Split('+')[0];
        // A file with no product version yields null and never matches. "1.2.3+abc" is compared as
        // "1.2.3".
        return string.Equals(stamped, manifest.Version, StringComparison.Ordinal)
            ? null
            : $"It says it's version {stamped ?? "(none)"}, not {manifest.Version}.";
    }
}
