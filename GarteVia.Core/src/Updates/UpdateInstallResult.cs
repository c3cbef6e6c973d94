namespace GarteVia.Core.Updates;

/// <summary>
/// What <see cref="UpdateInstaller.InstallAsync"/> resolved an update to — what the running
/// app shows, and whether it restarts.
/// </summary>
/// <param name="Outcome">How it resolved.</param>
/// <param name="Message">What to show.</param>
public sealed record UpdateInstallResult(UpdateInstallOutcome Outcome, string? Message);
