/*
 * Asks Windows whether the device is joined to a directory or workplace and whether it is enrolled
 * in device management, through native calls in netapi32 and mdmregistration. Either method
 * answers false when the library or entry point is missing.
 */
using System;
using System.Runtime.InteropServices;

namespace GarteVia.Platform.Hardware;

internal static partial class ManagementProbe
{
    private const int DsregDeviceJoin = 1;
    private const int DsregWorkplaceJoin = 2;

    public static (bool Entra, bool Workplace) JoinState()
    {
        try
        {
            // A non-zero return code or a null info pointer both mean no join information, which
            // is reported as neither join type.
            if (NetGetAadJoinInformation(null, out var joinInfo) != 0 || joinInfo == 0)
            {
                return (false, false);
            }

            try
            {
                // The first 32-bit field of the returned block holds the join type. The block is
                // freed in the finally, even if reading it throws.
                var joinType = Marshal.ReadInt32(joinInfo);
                return (joinType == DsregDeviceJoin, joinType == DsregWorkplaceJoin);
            }
            finally
            {
                NetFreeAadJoinInformation(joinInfo);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return (false, false);
        }
    }

    public static unsafe bool MdmEnrolled()
    {
        try
        {
            // A 512-character stack buffer receives the UPN and is cleared right after the call,
            // so the name does not remain on the stack. Enrollment counts only when the call
            // returns 0.
            var upn = stackalloc char[512];
            var result = IsDeviceRegisteredWithManagement(out var enrolled, 512, upn);
            new Span<char>(upn, 512).Clear();
            return result == 0 && enrolled;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    [LibraryImport("netapi32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int NetGetAadJoinInformation(string? tenantId, out nint joinInfo);

    [LibraryImport("netapi32.dll")]
    private static partial void NetFreeAadJoinInformation(nint joinInfo);

    [LibraryImport("mdmregistration.dll")]
    private static unsafe partial int IsDeviceRegisteredWithManagement(
        [MarshalAs(UnmanagedType.Bool)] out bool isRegistered, uint upnLength, char* upn);
}
