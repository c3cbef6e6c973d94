namespace GarteVia.Core.Updates;

/// <summary>
/// A public key that is allowed to sign <c>latest.json</c>.
/// </summary>
/// <remarks>
/// <para>
/// <paramref name="PublicKeySpki"/> is the key's SubjectPublicKeyInfo; an empty one is never offered.
/// </para>
/// <para>
/// <paramref name="DeveloperBuildsOnly"/> keys are only offered while the running build is itself
/// a pre-release; a stable build never accepts them.
/// </para>
/// </remarks>
public sealed record UpdateKey(string Id, string PublicKeySpki, bool DeveloperBuildsOnly = false);
