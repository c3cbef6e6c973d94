using System.Globalization;
using System.Security.Cryptography;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Licensing;

/// <summary>
/// The issuing half: turns an order into the key that goes to that buyer.
/// </summary>
/// <remarks>
/// Nothing here keeps state; every method is a pure function of its inputs apart from the fresh
/// randomness of each signature.
/// </remarks>
public static class LicenceIssuer
{
    /// <summary>
    /// Builds the payload for a new key, computing the email fingerprint itself.
    /// </summary>
    /// <param name="generation">Which key pair signs it.</param>
    /// <param name="tier">The tier the buyer paid for.</param>
    /// <param name="licenceId">48-bit id.</param>
    /// <param name="issued">The issue date.</param>
    /// <param name="expires">When the key stops being current, or <c>null</c> for never.</param>
    /// <param name="maxMajorVersion">
    /// The newest release line the licence covers: 1 for every 1.x, 0 for no limit.
    /// </param>
    /// <param name="email">
    /// The address the order was made under, in whatever case it was reported – it's normalized
    /// by <see cref="LicenceFormat.EmailHash"/> before it's hashed.
    /// </param>
    public static LicencePayload Payload(byte generation, TweakTier tier, ulong licenceId,
        DateOnly issued, DateOnly? expires, byte maxMajorVersion, string email) =>
        new(generation, LicenceEditions.For(tier), licenceId, issued, expires, maxMajorVersion,
            LicenceFormat.EmailHash(email));

    /// <summary>
    /// The <c>CT1-</c> key for a payload.
    /// </summary>
    /// <remarks>
    /// Two calls with the same inputs give different keys, because every ECDSA signature uses a
    /// fresh random number; the payload underneath stays the same, so keys are compared by their
    /// decoded payload rather than by their text.
    /// </remarks>
    public static string Key(LicencePayload payload, ECDsa privateKey) =>
        LicenceFormat.ToText(LicenceFormat.Sign(payload, privateKey));

    /// <summary>
    /// The default <see cref="LicencePayload.MaxMajorVersion"/> for the version being sold: its
    /// major component, clamped to 1..255.
    /// </summary>
    /// <returns>The major component as printed, e.g. 1 from <c>1.9.0</c>.</returns>
    /// <exception cref="FormatException"><paramref name="versionBeingSold"/> isn't digits at its head, e.g. "work in progress".</exception>
    public static byte DefaultMaxMajor(string versionBeingSold) =>
        (byte)Math.Clamp(MajorOf(versionBeingSold), 1, 255);

    /// <summary>
    /// The leading number component of a release version, a prerelease suffix ignored.
    /// </summary>
    /// <param name="version">E.g. <c>1.13.0-rc.3</c>.</param>
    /// <returns>The major component (1 here).</returns>
    public static int MajorOf(string version)
    {
        ArgumentNullException.ThrowIfNull(version);
        // Only the part before the first '.', '-' or '+' counts, so "1.13.0-rc.3" and "2+build"
        // give 1 and 2.
        string head = version.Trim().Split('.', '-', '+')[0];
        // NumberStyles.None rejects signs, spaces and thousands separators. A "v1.2" head
        // therefore throws instead of parsing, and so does a value beyond int range.
        return int.TryParse(head, NumberStyles.None, CultureInfo.InvariantCulture, out var m)
            ? m
            : throw new FormatException($"\"{version}\" isn't a version like 1.2.3.");
    }

    /// <summary>
    /// The <c>&lt;VersionPrefix&gt;</c> a project file declares, or <c>null</c> when there is
    /// none or its value doesn't start with a digit.
    /// </summary>
    /// <param name="props">The file's contents.</param>
    public static string? VersionPrefixIn(string props)
    {
        ArgumentNullException.ThrowIfNull(props);
        var open = props.IndexOf("<VersionPrefix>", StringComparison.Ordinal);
        // The closing tag is searched only from the opening tag onward, so a stray earlier closing
        // tag is ignored. When there is no opening tag the search is skipped.
        var close = open < 0 ? -1 : props.IndexOf("</VersionPrefix>", open, StringComparison.Ordinal);
        if (close < 0)
        {
            return null;
        }

        // Only the first VersionPrefix element is read, and surrounding whitespace inside it is
        // dropped.
        var value = props[(open + "<VersionPrefix>".Length)..close].Trim();
        // Requiring a leading digit keeps MSBuild property references such as "$(...)" from
        // reaching MajorOf, which would throw on them.
        return value is ['0' or '1' or '2' or '3' or '4' or '5' or '6' or '7' or '8' or '9', ..]
            ? value
            : null;
    }

    /// <summary>The release lines a <see cref="LicencePayload.MaxMajorVersion"/> covers, as wording.</summary>
    public static string Covers(byte maxMajorVersion) =>
        maxMajorVersion == 0 ? "every version" : $"version {maxMajorVersion}.x";
}
