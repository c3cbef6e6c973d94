using System.Runtime.InteropServices;

namespace GarteVia.Platform.Processes;

/// <summary>
/// Whether a named kernel object exists, so one copy of the app can see another without talking
/// to it.
/// </summary>
public static partial class NamedObjects
{
    private const uint Synchronize = 0x00100000;
    private const int ErrorAccessDenied = 5;

    [LibraryImport("kernel32.dll", EntryPoint = "OpenMutexW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial nint OpenMutex(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, string name);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseHandle(nint handle);

    public static bool MutexExists(string name)
    {
        var handle = OpenMutex(Synchronize, false, name);
        if (handle != 0)
        {
            CloseHandle(handle);
            return true;
        }
        // A mutex that another account's copy made may refuse this one: it still exists.
        return Marshal.GetLastPInvokeError() == ErrorAccessDenied;
    }
}
