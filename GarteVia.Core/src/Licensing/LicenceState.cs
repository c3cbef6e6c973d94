using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Licensing;

/// <summary>
/// Everything the UI needs to say about the licence, in one object: status, masked licensee and
/// the current tier. No cryptography or unlock policy lives here.
/// </summary>
public sealed record LicenceState(
    LicenceStatus Status,
    string? LicenceId,
    string? MaskedEmail,
    string Message,
    TweakTier Tier = TweakTier.Free,
    DateOnly? Expires = null,
    TweakTier? EndedTier = null)
{
    /// <summary>
    /// True for a <see cref="LicenceStatus.Active"/> licence, and for nothing else.
    /// </summary>
    public bool IsActive => Status is LicenceStatus.Active;

    /// <summary>
    /// First instant the licence stops being current (the start of the day after
    /// <see cref="Expires"/>, UTC), or <c>null</c> when it has no expiry date.
    /// </summary>
    public DateTimeOffset? EndsAt =>
        Expires is { } d ? new DateTimeOffset(d.AddDays(1).ToDateTime(TimeOnly.MinValue), TimeSpan.Zero) : null;

    /// <summary>
    /// The licence strip's one-line wording, localized when it's read.
    /// </summary>
    public string Summary => Status switch
    {
        LicenceStatus.Active => Loc.T($"{Tier} · licence {LicenceId} · {MaskedEmail}"),
        LicenceStatus.DeveloperBuild => Loc.T("Developer build – every feature unlocked for testing"),
        LicenceStatus.Invalid => Loc.T($"Free – {Message}"),
        _ => "Free",
    };
}
