namespace GarteVia.Core.Engine;

/// <summary>
/// No usable restore point is available. <paramref name="ForRevert"/> says whether this came from a
/// revert or from an apply; <paramref name="CanContinue"/> and <paramref name="CanEnableProtection"/>
/// say which answers the caller may offer.
/// </summary>
public sealed record RestorePointUnavailableConfirmation(string Reason, bool ForRevert, bool CanContinue, bool CanEnableProtection) : ConfirmationRequest;
