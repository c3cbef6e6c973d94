namespace GarteVia.Core.SystemModel;

/// <summary>
/// Whether BitLocker is on.
/// </summary>
public enum BitLockerStatus
{
    /// <summary>
    /// Off only when BitLocker was read and found to be off.
    /// </summary>
    Off,
    On,
    /// <summary>BitLocker need not be installed at all.</summary>
    Unknown,
}
