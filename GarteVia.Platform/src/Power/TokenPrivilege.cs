/*
 * Turns on one named privilege in this process's own token. Enable opens the current process token
 * with adjust and query rights, looks up the privilege's LUID by name, and passes a one-entry
 * TokenPrivileges marked Enabled to AdjustTokenPrivileges. Any failing step throws a
 * Win32Exception carrying the last error, and the token handle is closed in every case.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace GarteVia.Platform.Power;

/// <summary>Turns on one of this process's privileges, which an elevated token holds but keeps off.</summary>
internal static partial class TokenPrivilege
{
    private const uint AdjustPrivileges = 0x20, Query = 0x8;
    private const uint Enabled = 0x2;
    private const int NotAllAssigned = 1300;

    /// <summary>
    /// Pack 4 places Luid at offset 4, right after Count, as in TOKEN_PRIVILEGES with one entry;
    /// default packing would align the long to offset 8 and shift Luid and Attributes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivileges
    {
        public uint Count;
        /// <summary>
        /// The LUID's two 32-bit halves read as one long, low half first.
        /// </summary>
        public long Luid;
        public uint Attributes;
    }

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool OpenProcessToken(nint process, uint access, out nint token);

    [LibraryImport("advapi32.dll", EntryPoint = "LookupPrivilegeValueW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool LookupPrivilegeValue(string? system, string name, out long luid);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool AdjustTokenPrivileges(nint token, [MarshalAs(UnmanagedType.Bool)] bool disableAll,
        ref TokenPrivileges state, uint length, nint previous, nint returnLength);

    [LibraryImport("kernel32.dll")]
    private static partial nint GetCurrentProcess();

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseHandle(nint handle);

    /// <summary>Throws when the token doesn't hold the privilege at all, as an unelevated one doesn't.</summary>
    public static void Enable(string privilege)
    {
        if (!OpenProcessToken(GetCurrentProcess(), AdjustPrivileges | Query, out var token)) throw new Win32Exception();
        try
        {
            // A null system name looks the privilege up on the local machine.
            if (!LookupPrivilegeValue(null, privilege, out var luid)) throw new Win32Exception();
            // Count 1 changes only this privilege, and disableAll false leaves the token's other
            // privileges as they were.
            var state = new TokenPrivileges { Count = 1, Luid = luid, Attributes = Enabled };
            // Success can still mean "not assigned", which only the last error tells.
            if (!AdjustTokenPrivileges(token, false, ref state, 0, 0, 0) || Marshal.GetLastPInvokeError() == NotAllAssigned)
                throw new Win32Exception(Marshal.GetLastPInvokeError());
        }
        finally
        {
            CloseHandle(token);
        }
    }
}
