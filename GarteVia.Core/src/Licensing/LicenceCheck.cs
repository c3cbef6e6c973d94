namespace GarteVia.Core.Licensing;

/// <summary>What checking a licence key found.</summary>
public enum LicenceCheck
{
    Valid,
    DeveloperBuild,
    Malformed,
    NotRecognised,
    DifferentEmail,
    Revoked,
    Expired,
    VersionNotCovered,
}
