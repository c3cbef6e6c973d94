namespace GarteVia.Core.Updates;

/// <summary>
/// The outcome of verifying an update file: the accepted manifest, or the
/// reason it was refused.
/// </summary>
/// <param name="Manifest">The verified manifest, or null when refused.</param>
/// <param name="Refusal">Why the file was refused, or null when accepted.</param>
/// <param name="KeyId">The id of the key that signed an accepted manifest.</param>
public sealed record UpdateCheck(UpdateManifest? Manifest, string? Refusal, string? KeyId = null)
{
    /// <summary>Whether a manifest was accepted.</summary>
    public bool Accepted => Manifest is not null;
}
