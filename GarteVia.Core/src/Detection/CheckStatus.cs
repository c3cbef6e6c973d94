namespace GarteVia.Core.Detection;

/// <summary>How one check came out.</summary>
public enum CheckStatus
{
    Good,
    Ok,
    Tip,
    Info,
    Warning,
    Unknown,
}
