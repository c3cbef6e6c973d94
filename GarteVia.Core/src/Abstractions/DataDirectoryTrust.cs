namespace GarteVia.Core.Abstractions;

/// <summary>
/// Whether the machine-wide <c>%ProgramData%\GarteVia</c> directory everything the app trusts sits in is safe to
/// read and write through.
/// </summary>
/// <param name="Trusted"><see langword="true"/> when the directory is safe to use.</param>
/// <param name="Problem">What is wrong with the directory's security; <see langword="null"/> when <paramref name="Trusted"/>.</param>
/// <param name="Note">
/// What was done about it automatically, worth showing the user; <see langword="null"/> when nothing was done.
/// </param>
public sealed record DataDirectoryTrust(bool Trusted, string? Problem = null, string? Note = null)
{
    /// <summary>A directory that needs no trust check.</summary>
    public static DataDirectoryTrust Ok { get; } = new(true);
}

/// <summary>
/// Core's contract with the platform layer over the data directory: the undo plans, the installed state and the
/// settings are read from there, and the worker runs as SYSTEM.
/// </summary>
public interface IDataDirectory
{
    /// <summary>Whether the directory is trusted.</summary>
    DataDirectoryTrust CheckTrust();

    /// <summary>Checks trust, repairing the directory where possible.</summary>
    DataDirectoryTrust EnsureTrusted();

    /// <summary>
    /// Put the reserve file back in place.
    /// </summary>
    /// <remarks>
    /// Best effort.
    /// </remarks>
    void EnsureReserve();

    /// <summary>
    /// Give the reserve's space back, for an action that is about to write to a disk that could already be full.
    /// </summary>
    /// <returns>Whether there was anything to release — false when it was already gone.</returns>
    bool ReleaseReserve();
}

/// <summary>A no-op for the cases that have nothing worth checking and nothing worth protecting.</summary>
/// <remarks>
/// Tests build every tool around one of these: nothing they assert is about the directory's permissions, and the
/// real check would make them depend on which account the test run is under.
/// </remarks>
public sealed class TrustedDataDirectory : IDataDirectory
{
    /// <summary>The shared instance; there is no state to keep separate.</summary>
    public static TrustedDataDirectory Instance { get; } = new();

    /// <summary>
    /// Always reports trusted, so callers never take their repair or refusal path when built around
    /// this instance.
    /// </summary>
    public DataDirectoryTrust CheckTrust() => DataDirectoryTrust.Ok;

    /// <summary>
    /// No repair is attempted and no note is produced, since the result is the shared trusted value
    /// with a null problem and a null note.
    /// </summary>
    public DataDirectoryTrust EnsureTrusted() => DataDirectoryTrust.Ok;

    /// <summary>
    /// With no reserve file, putting it back has nothing to do; this stays silent rather than
    /// failing, in keeping with the best-effort contract.
    /// </summary>
    public void EnsureReserve() { }

    /// <summary>Nothing was reserved, so there is nothing to release.</summary>
    public bool ReleaseReserve() => false;
}
