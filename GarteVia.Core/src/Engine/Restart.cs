namespace GarteVia.Core.Engine;

/// <summary>
/// The outcome of a restart attempt.
/// </summary>
/// <param name="BitLockerPaused">True when this restart also paused BitLocker.</param>
public sealed record RestartResult(
    RestartStatus Status,
    string Message,
    bool BitLockerPaused = false);

/// <summary>
/// BitLocker situation to tell the user about.
/// </summary>
public sealed record BitLockerAdvice(bool BootChangePending, bool PausedByUs, BitLockerVolume Volume)
{
    /// <summary>Nothing to say.</summary>
    public static BitLockerAdvice None { get; } =
        new(false, false, BitLockerVolume.Unknown);
}

/// <summary>
/// BitLocker state on the volume being changed.
/// </summary>
public sealed record BitLockerVolume(
    GarteVia.Core.SystemModel.BitLockerStatus Status,
    bool Suspended,
    IReadOnlyList<string> RecoveryKeyIds)
{
    /// <summary>Whether a restart needs this turned off first and it is on.</summary>
    public bool NeedsPause => Status is not SystemModel.BitLockerStatus.Off && !Suspended;

    /// <summary>Nothing to say.</summary>
    public static BitLockerVolume Unknown { get; } =
        new(SystemModel.BitLockerStatus.Unknown, false, []);
}
