/*
 * Reads Windows power plan state through powrprof.dll: the active scheme, the list of installed
 * schemes with display names, a setting's AC and DC value indexes, a scheme's description, whether
 * its defaults can be restored, and whether a hibernation file is present. Text values use a
 * two-call pattern: one call with no buffer to learn the byte size, then a second into a buffer of
 * that size, decoded as UTF-16 by Trim. GetActiveScheme and ListSchemes throw on failure, while
 * the other readers return null or false. PowerWriter creates its own instances to check
 * preconditions and confirm results.
 */
using System.Runtime.InteropServices;
using System.Text;
using GarteVia.Core.Machine;

namespace GarteVia.Platform.Power;

/// <summary>powrprof.dll — Win32 only, no COM, no WMI.</summary>
public sealed partial class PowerReader : IPowerReader
{
    private const uint AccessScheme = 16;
    private const uint ErrorSuccess = 0;
    private const uint ErrorNoMoreItems = 259;

    [LibraryImport("kernel32.dll")]
    private static partial nint LocalFree(nint memory);

    [LibraryImport("powrprof.dll", EntryPoint = "PowerGetActiveScheme")]
    private static partial uint PowerGetActiveScheme(nint rootPowerKey, out nint activePolicyGuid);

    /// <summary>
    /// Walks the schemes one index at a time; ERROR_NO_MORE_ITEMS marks the end of the list.
    /// </summary>
    [LibraryImport("powrprof.dll")]
    private static partial uint PowerEnumerate(
        nint rootPowerKey, nint schemeGuid, nint subGroupGuid, uint accessFlags,
        uint index, [Out] byte[] buffer, ref uint bufferSize);

    [LibraryImport("powrprof.dll")]
    private static partial uint PowerReadFriendlyName(
        nint rootPowerKey, ref Guid schemeGuid, nint subGroupGuid, nint settingGuid,
        [Out] byte[] buffer, ref uint bufferSize);

    [LibraryImport("powrprof.dll")]
    private static partial uint PowerReadDescription(
        nint rootPowerKey, ref Guid schemeGuid, nint subGroupGuid, nint settingGuid,
        [Out] byte[] buffer, ref uint bufferSize);

    [LibraryImport("powrprof.dll")]
    private static partial uint PowerReadACValueIndex(
        nint rootPowerKey, ref Guid schemeGuid, ref Guid subGroupGuid, ref Guid settingGuid, out uint value);

    [LibraryImport("powrprof.dll")]
    private static partial uint PowerReadDCValueIndex(
        nint rootPowerKey, ref Guid schemeGuid, ref Guid subGroupGuid, ref Guid settingGuid, out uint value);

    [LibraryImport("powrprof.dll")]
    private static partial uint PowerCanRestoreIndividualDefaultPowerScheme(ref Guid schemeGuid);

    [LibraryImport("powrprof.dll")]
    private static partial uint CallNtPowerInformation(
        int informationLevel, nint input, uint inputLength, [Out] byte[] output, uint outputLength);

    public Guid GetActiveScheme()
    {
        // PowerGetActiveScheme allocates the GUID itself and hands back a pointer, so the finally
        // block frees it with LocalFree even if marshaling throws.
        var rc = PowerGetActiveScheme(0, out var ptr);
        if (rc != ErrorSuccess) throw new InvalidOperationException($"PowerGetActiveScheme failed ({rc}).");
        try
        {
            return Marshal.PtrToStructure<Guid>(ptr);
        }
        finally
        {
            LocalFree(ptr);
        }
    }

    public IReadOnlyList<PowerSchemeInfo> ListSchemes()
    {
        var list = new List<PowerSchemeInfo>();
        // Sixteen bytes is exactly one GUID, the only thing PowerEnumerate writes for
        // ACCESS_SCHEME, and the buffer is reused for every index.
        var buffer = new byte[16];

        for (uint index = 0; ; index++)
        {
            // The size is reset on each pass because PowerEnumerate may overwrite it through the
            // ref parameter.
            var size = (uint)buffer.Length;
            var rc = PowerEnumerate(0, 0, 0, AccessScheme, index, buffer, ref size);
            if (rc == ErrorNoMoreItems) break;
            if (rc != ErrorSuccess) throw new InvalidOperationException($"PowerEnumerate failed ({rc}).");

            // Guid(byte[]) requires exactly 16 bytes, which the fixed buffer guarantees.
            var guid = new Guid(buffer);
            // Fall back to the GUID: a plan without a readable name is still a plan.
            list.Add(new PowerSchemeInfo(guid, FriendlyName(guid) ?? guid.ToString()));
        }

        return list;
    }

    /// <summary>
    /// Both reads must succeed, and the DC read is skipped if the AC read fails. A null result is
    /// how PowerWriter.WriteIndex detects a setting that the scheme lacks.
    /// </summary>
    public (uint Ac, uint Dc)? ReadIndex(Guid scheme, Guid subgroup, Guid setting)
    {
        return PowerReadACValueIndex(0, ref scheme, ref subgroup, ref setting, out var ac) == ErrorSuccess &&
               PowerReadDCValueIndex(0, ref scheme, ref subgroup, ref setting, out var dc) == ErrorSuccess
            ? (ac, dc)
            : null;
    }

    public string? ReadDescription(Guid scheme)
    {
        uint size = 0;
        // The first call passes no buffer only to learn the byte size. An error or a zero size
        // means there is no description to read.
        if (PowerReadDescription(0, ref scheme, 0, 0, null!, ref size) != ErrorSuccess || size == 0)
            return null;

        var buffer = new byte[size];
        // The second call fills a buffer of the reported size, and a failure here still yields
        // null rather than a partial string.
        return PowerReadDescription(0, ref scheme, 0, 0, buffer, ref size) != ErrorSuccess
            ? null
            : Trim(buffer);
    }

    /// <summary>
    /// Any return code other than success, not just a specific refusal, reads as false.
    /// </summary>
    public bool CanRestoreDefaultScheme(Guid scheme) =>
        PowerCanRestoreIndividualDefaultPowerScheme(ref scheme) == ErrorSuccess;

    public bool? ReadHibernation()
    {
        // SYSTEM_POWER_CAPABILITIES: HiberFilePresent is the ninth BOOLEAN, at offset 8.
        var output = new byte[128];
        // A failed query returns null, so callers can tell "unknown" apart from "no hibernation
        // file".
        const int systemPowerCapabilities = 4;
        return CallNtPowerInformation(systemPowerCapabilities, 0, 0, output, (uint)output.Length) == 0
            ? output[8] != 0
            : null;
    }

    /// <summary>
    /// This is public and static, so it can be called without an instance; ListSchemes falls back
    /// to the GUID text when it returns null. It uses the same size-then-read pattern as
    /// ReadDescription.
    /// </summary>
    public static string? FriendlyName(Guid scheme)
    {
        uint size = 0;
        if (PowerReadFriendlyName(0, ref scheme, 0, 0, null!, ref size) != ErrorSuccess || size == 0)
            return null;

        var buffer = new byte[size];
        return PowerReadFriendlyName(0, ref scheme, 0, 0, buffer, ref size) != ErrorSuccess
            ? null
            : Trim(buffer);
    }

    /// <summary>PowrProf hands back UTF-16 in a byte buffer; drop the trailing NUL.</summary>
    private static string Trim(byte[] buffer) => Encoding.Unicode.GetString(buffer).TrimEnd('\0');
}
