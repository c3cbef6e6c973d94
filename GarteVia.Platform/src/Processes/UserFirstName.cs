using System.Runtime.InteropServices;

namespace GarteVia.Platform.Processes;

/// <summary>The first word of an account's full name, as Windows keeps it for a local or Microsoft account.</summary>
public static partial class UserFirstName
{
    [LibraryImport("netapi32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int NetUserGetInfo(string? server, string user, int level, out nint buffer);

    [LibraryImport("netapi32.dll")]
    private static partial int NetApiBufferFree(nint buffer);

    /// <param name="account">"DOMAIN\user", or just the user name.</param>
    /// <returns>Null when the account has no full name, or isn't one this PC keeps.</returns>
    public static string? Read(string account)
    {
        var user = account[(account.LastIndexOf('\\') + 1)..];
        // Level 10 is USER_INFO_10: name, comment, user comment, full name, each a string pointer.
        if (NetUserGetInfo(null, user, 10, out var info) != 0) return null;
        try
        {
            var full = Marshal.PtrToStringUni(Marshal.ReadIntPtr(info, 3 * IntPtr.Size))?.Trim();
            return string.IsNullOrEmpty(full) ? null : full.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
        }
        finally
        {
            NetApiBufferFree(info);
        }
    }
}
