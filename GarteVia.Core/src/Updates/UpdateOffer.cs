/*
 * Wraps an offered manifest with a flag that marks the running build as unsupported.
 */
namespace GarteVia.Core.Updates;

public sealed record UpdateOffer(UpdateManifest Manifest, bool Unsupported)
{
    public string Version => Manifest.Version;
}
