using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace GarteVia.Platform.Files;

/// <summary>
/// Who is signed in to this process's session, which differs from the process's own account when
/// an administrator's credentials were typed into the elevation prompt.
/// </summary>
internal static partial class InteractiveUser
{
    private const int WtsUserName = 5;
    private const int WtsDomainName = 7;

    [LibraryImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool WTSQuerySessionInformation(nint server, int sessionId, int infoClass, out nint buffer, out int bytes);

    [LibraryImport("wtsapi32.dll")]
    private static partial void WTSFreeMemory(nint memory);

    /// <summary>The session user's SID and <c>DOMAIN\name</c>; null when nobody is signed in or the name can't be resolved.</summary>
    public static (string Sid, string Name)? Find()
    {
        var session = Process.GetCurrentProcess().SessionId;
        if (Text(session, WtsUserName) is not { Length: > 0 } user) return null;
        var name = Text(session, WtsDomainName) is { Length: > 0 } domain ? domain + "\\" + user : user;
        try
        {
            return (new NTAccount(name).Translate(typeof(SecurityIdentifier)).Value, name);
        }
        catch (SystemException)
        {
            return null;
        }
    }

    private static string? Text(int session, int infoClass)
    {
        if (!WTSQuerySessionInformation(0, session, infoClass, out var buffer, out _)) return null;
        try { return Marshal.PtrToStringUni(buffer); }
        finally { WTSFreeMemory(buffer); }
    }
}
