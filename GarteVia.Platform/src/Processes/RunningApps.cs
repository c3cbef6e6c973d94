using System.Runtime.InteropServices;
using GarteVia.Core.GameBoost;

namespace GarteVia.Platform.Processes;

/// <summary>
/// The programs with a window on the user's desktop, found by walking the top-level windows;
/// closing asks each window politely (WM_CLOSE), as the window's own close button would.
/// </summary>
public sealed unsafe partial class RunningApps : IRunningApps
{
    private const uint WmClose = 0x0010;
    private const int GwlExStyle = -20;
    private const long WsExToolWindow = 0x00000080;
    private const uint GwOwner = 4;
    private const int DwmwaCloaked = 14;
    private const uint Synchronize = 0x00100000;
    private const uint WaitObject0 = 0;

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool EnumWindows(delegate* unmanaged<nint, nint, int> callback, nint state);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool IsWindowVisible(nint window);

    [LibraryImport("user32.dll")]
    private static partial nint GetWindow(nint window, uint command);

    [LibraryImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static partial nint GetWindowLongPtr(nint window, int index);

    [LibraryImport("user32.dll", EntryPoint = "GetWindowTextW")]
    private static partial int GetWindowText(nint window, char* text, int max);

    [LibraryImport("user32.dll")]
    private static partial uint GetWindowThreadProcessId(nint window, out int processId);

    [LibraryImport("user32.dll", EntryPoint = "PostMessageW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool PostMessage(nint window, uint message, nint wParam, nint lParam);

    [LibraryImport("dwmapi.dll")]
    private static partial int DwmGetWindowAttribute(nint window, int attribute, out int value, int size);

    [LibraryImport("kernel32.dll")]
    private static partial uint WaitForSingleObject(nint handle, uint milliseconds);

    public IReadOnlyList<RunningApp> List()
    {
        var apps = new Dictionary<int, RunningApp>();
        foreach (var (window, processId) in AppWindows())
        {
            // One row per program: its first window in z-order titles it.
            if (processId == Environment.ProcessId || apps.ContainsKey(processId)) continue;
            // Without its file the program can be neither matched against the rules nor opened
            // again, so it isn't offered.
            if (ProcessImage.PathOf(processId) is not { } path) continue;
            apps[processId] = new RunningApp(processId, Path.GetFileNameWithoutExtension(path), Title(window), path,
                ProcessImage.Description(path));
        }
        return [.. apps.Values];
    }

    public bool RequestClose(int processId)
    {
        var asked = false;
        foreach (var (window, owner) in AppWindows())
            if (owner == processId) asked |= PostMessage(window, WmClose, 0, 0);
        return asked;
    }

    public bool HasExited(int processId)
    {
        // A process that can't be opened any more has gone (or its id is no longer in use).
        var process = ProcessImage.OpenProcess(Synchronize, false, processId);
        if (process == 0) return true;
        try { return WaitForSingleObject(process, 0) == WaitObject0; }
        finally { ProcessImage.CloseHandle(process); }
    }

    /// <summary>Started as the user, without this copy's administrator rights.</summary>
    public string? Reopen(string path) => UnelevatedStart.Run(path, string.Empty);

    /// <summary>The visible, unowned, uncloaked top-level windows that aren't tool windows: what the taskbar shows.</summary>
    private static List<(nint Window, int ProcessId)> AppWindows()
    {
        var windows = new List<nint>();
        var handle = GCHandle.Alloc(windows);
        try { EnumWindows(&Collect, GCHandle.ToIntPtr(handle)); }
        finally { handle.Free(); }

        var found = new List<(nint, int)>();
        foreach (var window in windows)
        {
            if (!IsWindowVisible(window) || GetWindow(window, GwOwner) != 0
                || (GetWindowLongPtr(window, GwlExStyle) & WsExToolWindow) != 0
                || (DwmGetWindowAttribute(window, DwmwaCloaked, out var cloaked, sizeof(int)) == 0 && cloaked != 0)
                || Title(window).Length == 0)
                continue;
            GetWindowThreadProcessId(window, out var processId);
            found.Add((window, processId));
        }
        return found;
    }

    [UnmanagedCallersOnly]
    private static int Collect(nint window, nint state)
    {
        ((List<nint>)GCHandle.FromIntPtr(state).Target!).Add(window);
        return 1;
    }

    private static string Title(nint window)
    {
        var text = stackalloc char[256];
        var length = GetWindowText(window, text, 256);
        return new string(text, 0, Math.Max(0, length));
    }
}
