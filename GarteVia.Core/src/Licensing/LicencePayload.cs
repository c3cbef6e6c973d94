using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Licensing;

/// <summary>
/// The signed content of a licence key: which key pair signed it, the edition, the id, the dates,
/// the newest release line covered and the licensee fingerprint.
/// </summary>
public sealed record LicencePayload(
    byte Generation,
    LicenceEdition Edition,
    ulong LicenceId,
    DateOnly Issued,
    DateOnly? Expires,
    byte MaxMajorVersion,
    byte[] LicenseeHash)
{
    /// <summary>The layout version written as the payload's first byte.</summary>
    public const byte FormatVersion = 1;

    /// <summary>The id as buyers quote it; see <see cref="LicenceFormat.FormatLicenceId"/>.</summary>
    public string LicenceIdText => LicenceFormat.FormatLicenceId(LicenceId);

    /// <summary>The tier the edition unlocks.</summary>
    public TweakTier Tier => LicenceEditions.Tier(Edition);
}
