using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GarteVia.Platform.Processes;

/// <summary>
/// A process's file and description, read with the least access Windows asks for, so that
/// elevated and protected processes give their path too.
/// </summary>
internal static partial class ProcessImage
{
    internal const uint QueryLimitedInformation = 0x1000;

    /// <summary>Descriptions are read once per file; a file's version resource doesn't change while it runs.</summary>
    private static readonly ConcurrentDictionary<string, string?> Descriptions = new(StringComparer.OrdinalIgnoreCase);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    internal static partial nint OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, int processId);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool CloseHandle(nint handle);

    [LibraryImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool QueryFullProcessImageName(nint process, uint flags, char* name, ref uint size);

    /// <summary>The full path of the process's exe, or null when it has gone or can't be opened.</summary>
    public static string? PathOf(int processId)
    {
        var process = OpenProcess(QueryLimitedInformation, false, processId);
        if (process == 0) return null;
        try { return PathOf(process); }
        finally { CloseHandle(process); }
    }

    /// <summary>The same, for a handle opened with at least limited query access.</summary>
    public static unsafe string? PathOf(nint process)
    {
        var buffer = stackalloc char[1024];
        uint size = 1024;
        return QueryFullProcessImageName(process, 0, buffer, ref size) ? new string(buffer, 0, (int)size) : null;
    }

    /// <summary>The file's own description ("Google Chrome"), or null when it has none.</summary>
    public static string? Description(string? path) => path is null ? null : Descriptions.GetOrAdd(path, static p =>
    {
        try { return FileVersionInfo.GetVersionInfo(p).FileDescription is { Length: > 0 } d ? d.Trim() : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    });
}
