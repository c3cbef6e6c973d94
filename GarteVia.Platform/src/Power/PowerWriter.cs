/*
 * Changes Windows power plans through powrprof.dll. It can write a setting's AC/DC value indexes,
 * activate, duplicate, rename, delete and restore schemes, and reserve or release the hibernation
 * file. It creates a fresh PowerReader to check preconditions and confirm results: that the
 * setting exists before a write, whether the scheme is active after a write or before a delete,
 * and the hibernation state after a toggle. Every native return code goes through Check, which
 * throws InvalidOperationException naming the API and code. DuplicateScheme first maps error 2 to
 * PowerSchemeNotFoundException.
 */
using System.Runtime.InteropServices;
using System.Text;
using GarteVia.Core.Machine;

namespace GarteVia.Platform.Power;

/// <summary>
/// The write half of powrprof.dll.
/// </summary>
public sealed partial class PowerWriter : IPowerWriter
{
    private const uint ErrorSuccess = 0;
    private const uint ErrorFileNotFound = 2;

    [LibraryImport("powrprof.dll")]
    private static partial uint PowerWriteACValueIndex(
        nint rootPowerKey, ref Guid schemeGuid, ref Guid subGroupGuid, ref Guid settingGuid, uint value);

    [LibraryImport("powrprof.dll")]
    private static partial uint PowerWriteDCValueIndex(
        nint rootPowerKey, ref Guid schemeGuid, ref Guid subGroupGuid, ref Guid settingGuid, uint value);

    [LibraryImport("powrprof.dll")]
    private static partial uint PowerDuplicateScheme(
        nint rootPowerKey, ref Guid sourceSchemeGuid, ref nint destinationSchemeGuid);

    [LibraryImport("powrprof.dll")]
    private static partial uint PowerWriteFriendlyName(
        nint rootPowerKey, ref Guid schemeGuid, nint subGroupGuid, nint settingGuid,
        byte[] buffer, uint bufferSize);

    [LibraryImport("powrprof.dll")]
    private static partial uint PowerWriteDescription(
        nint rootPowerKey, ref Guid schemeGuid, nint subGroupGuid, nint settingGuid,
        byte[] buffer, uint bufferSize);

    [LibraryImport("powrprof.dll")]
    private static partial uint PowerDeleteScheme(nint rootPowerKey, ref Guid schemeGuid);

    [LibraryImport("powrprof.dll")]
    private static partial uint PowerRestoreIndividualDefaultPowerScheme(ref Guid schemeGuid);

    [LibraryImport("powrprof.dll")]
    private static partial uint PowerSetActiveScheme(nint userRootPowerKey, ref Guid schemeGuid);

    [LibraryImport("kernel32.dll")]
    private static partial nint LocalFree(nint memory);

    [LibraryImport("powrprof.dll")]
    private static partial uint CallNtPowerInformation(
        int informationLevel, ref byte input, uint inputLength, nint output, uint outputLength);

    /// <summary>
    /// A null ac or dc leaves that side untouched. Even with both null, existence is still checked
    /// and an active scheme is still re-applied. If the AC write fails, Check throws before the DC
    /// write.
    /// </summary>
    public void WriteIndex(Guid scheme, Guid subgroup, Guid setting, uint? ac, uint? dc)
    {
        // Checked against the scheme itself: a setting the plan doesn't have is refused.
        if (new PowerReader().ReadIndex(scheme, subgroup, setting) is null)
            throw new InvalidOperationException("This power setting doesn't exist in the power plan.");

        if (ac is { } a) Check(PowerWriteACValueIndex(0, ref scheme, ref subgroup, ref setting, a), "PowerWriteACValueIndex");
        if (dc is { } d) Check(PowerWriteDCValueIndex(0, ref scheme, ref subgroup, ref setting, d), "PowerWriteDCValueIndex");

        // A write to the *active* scheme must be re-asserted, or Windows keeps serving the old value.
        if (new PowerReader().GetActiveScheme() == scheme)
            Check(PowerSetActiveScheme(0, ref scheme), "PowerSetActiveScheme");
    }

    /// <summary>
    /// No existence check is made here, so a failing GUID surfaces only as PowerSetActiveScheme's
    /// error code.
    /// </summary>
    public void SetActiveScheme(Guid scheme) =>
        Check(PowerSetActiveScheme(0, ref scheme), "PowerSetActiveScheme");

    public Guid DuplicateScheme(Guid source)
    {
        // Passing a zero pointer makes PowerDuplicateScheme allocate the new GUID itself, which
        // the finally block then frees with LocalFree.
        var destination = nint.Zero;
        var rc = PowerDuplicateScheme(0, ref source, ref destination);
        // Error 2 becomes a distinct exception type, so callers can tell it apart from the generic
        // failures Check reports.
        if (rc == ErrorFileNotFound) throw new PowerSchemeNotFoundException($"PowerDuplicateScheme failed ({rc}).");
        Check(rc, "PowerDuplicateScheme");

        try
        {
            return Marshal.PtrToStructure<Guid>(destination);
        }
        finally
        {
            LocalFree(destination);
        }
    }

    public void RestoreDefaultScheme(Guid scheme) =>
        Check(PowerRestoreIndividualDefaultPowerScheme(ref scheme), "PowerRestoreIndividualDefaultPowerScheme");

    /// <summary>
    /// The appended "\0" puts the terminator inside the byte count. For example, "Eco" becomes 4
    /// UTF-16 units, or 8 bytes. The name is written first, so if the description write fails, the
    /// name has already changed.
    /// </summary>
    public void WriteNames(Guid scheme, string name, string description)
    {
        var n = Encoding.Unicode.GetBytes(name + "\0");
        var d = Encoding.Unicode.GetBytes(description + "\0");
        Check(PowerWriteFriendlyName(0, ref scheme, 0, 0, n, (uint)n.Length), "PowerWriteFriendlyName");
        Check(PowerWriteDescription(0, ref scheme, 0, 0, d, (uint)d.Length), "PowerWriteDescription");
    }

    /// <summary>The active scheme is never deleted.</summary>
    public void DeleteScheme(Guid scheme)
    {
        // GetActiveScheme throws if the active scheme can't be read, so no deletion is attempted
        // in that case.
        if (new PowerReader().GetActiveScheme() == scheme)
            throw new InvalidOperationException("The active power plan is never deleted.");
        Check(PowerDeleteScheme(0, ref scheme), "PowerDeleteScheme");
    }

    /// <summary>
    /// POWER_INFORMATION_LEVEL 10 (SystemReserveHiberFile) reserves or releases hiberfil.sys.
    /// It requires SeCreatePagefilePrivilege.
    /// </summary>
    public void SetHibernation(bool enabled)
    {
        // The privilege is enabled before the call because, as the summary notes, level 10
        // requires it.
        TokenPrivilege.Enable("SeCreatePagefilePrivilege");

        // The single input byte is 1 to reserve the hibernation file and 0 to release it. No
        // output buffer is passed.
        var input = (byte)(enabled ? 1 : 0);
        const int systemReserveHiberFile = 10;
        var rc = CallNtPowerInformation(systemReserveHiberFile, ref input, 1, 0, 0);
        if (rc != 0) throw new InvalidOperationException($"Windows refused to turn hibernation {(enabled ? "on" : "off")} (0x{rc:X8}).");

        // A success code alone isn't trusted; the state is read back. If ReadHibernation returns
        // null, this verification is skipped.
        if (new PowerReader().ReadHibernation() is { } now && now != enabled)
            throw new InvalidOperationException("Windows still reports hibernation " + (now ? "on" : "off") + ".");
    }

    /// <summary>
    /// Any nonzero code throws, and the API name keeps the message traceable to the failing call.
    /// </summary>
    private static void Check(uint rc, string api)
    {
        if (rc != ErrorSuccess) throw new InvalidOperationException($"{api} failed ({rc}).");
    }
}
