namespace GarteVia.Core.Licensing;

/// <summary>Where the installed licence stands.</summary>
public enum LicenceStatus
{
    NotActivated,
    Active,
    Expired,
    Invalid,
    DeveloperBuild,
    Trial,
}
