using System.ComponentModel;
using System.Runtime.InteropServices;

namespace GarteVia.Platform.Processes;

/// <summary>
/// Starts a program from an elevated copy without administrator rights, under the token of the
/// desktop shell (explorer), the way the user would have started it.
/// </summary>
public static partial class UnelevatedStart
{
    private const uint TokenDuplicate = 0x0002;
    /// <summary>TOKEN_QUERY, ASSIGN_PRIMARY, DUPLICATE, ADJUST_DEFAULT and ADJUST_SESSIONID: what CreateProcessWithTokenW needs.</summary>
    private const uint PrimaryTokenAccess = 0x0008 | 0x0001 | 0x0002 | 0x0080 | 0x0100;
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    private const uint CreateUnicodeEnvironment = 0x00000400;

    private struct StartupInfo
    {
        public int Cb;
        public nint Reserved, Desktop, Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2;
        public nint Reserved3, StdInput, StdOutput, StdError;
    }

    private struct ProcessInformation
    {
        public nint Process, Thread;
        public int ProcessId, ThreadId;
    }

    [LibraryImport("user32.dll")]
    private static partial nint GetShellWindow();

    [LibraryImport("user32.dll")]
    private static partial uint GetWindowThreadProcessId(nint window, out int processId);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool OpenProcessToken(nint process, uint access, out nint token);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DuplicateTokenEx(nint token, uint access, nint attributes, int impersonation, int type, out nint duplicate);

    [LibraryImport("userenv.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CreateEnvironmentBlock(out nint environment, nint token, [MarshalAs(UnmanagedType.Bool)] bool inherit);

    [LibraryImport("userenv.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DestroyEnvironmentBlock(nint environment);

    [LibraryImport("advapi32.dll", EntryPoint = "CreateProcessWithTokenW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CreateProcessWithToken(nint token, uint logonFlags, string application, char[] commandLine,
        uint creationFlags, nint environment, string? currentDirectory, ref StartupInfo startup, out ProcessInformation information);

    /// <returns>Null once it has started, otherwise why it didn't.</returns>
    public static string? Run(string exe, string arguments)
    {
        // With no shell (a service session, or explorer not running) there is no user token to
        // borrow.
        var shell = GetShellWindow();
        if (shell == 0) return "there's no desktop shell to start it from";
        GetWindowThreadProcessId(shell, out var shellId);

        nint process = 0, token = 0, primary = 0, environment = 0;
        try
        {
            process = ProcessImage.OpenProcess(ProcessImage.QueryLimitedInformation, false, shellId);
            if (process == 0 || !OpenProcessToken(process, TokenDuplicate, out token)
                || !DuplicateTokenEx(token, PrimaryTokenAccess, 0, SecurityImpersonation, TokenPrimary, out primary))
                return new Win32Exception().Message;

            // The user's own environment, not this elevated copy's.
            CreateEnvironmentBlock(out environment, primary, false);
            var startup = new StartupInfo { Cb = Marshal.SizeOf<StartupInfo>() };
            // The command line buffer must be writable, and the program goes first in it.
            var commandLine = $"\"{exe}\" {arguments}\0".ToCharArray();
            if (!CreateProcessWithToken(primary, 0, exe, commandLine, CreateUnicodeEnvironment, environment,
                    Path.GetDirectoryName(exe), ref startup, out var started))
                return new Win32Exception().Message;

            ProcessImage.CloseHandle(started.Thread);
            ProcessImage.CloseHandle(started.Process);
            return null;
        }
        finally
        {
            if (environment != 0) DestroyEnvironmentBlock(environment);
            if (primary != 0) ProcessImage.CloseHandle(primary);
            if (token != 0) ProcessImage.CloseHandle(token);
            if (process != 0) ProcessImage.CloseHandle(process);
        }
    }
}
