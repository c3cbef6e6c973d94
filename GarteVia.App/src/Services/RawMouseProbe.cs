using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using GarteVia.Core.Input;
using GarteVia.Platform.Input;

namespace GarteVia.App.Services;

/// <summary>
/// Live view over raw mouse reports, hooked into the app's main window.
///
/// Each report is timestamped when the WM_INPUT message reaches the window hook. Reports are
/// collected per mouse handle.
/// </summary>
internal sealed class RawMouseProbe : IMouseReportProbe
{
    private readonly Dictionary<IntPtr, List<long>> _byMouse = new();
    private HwndSource? _source;

    /// <summary>Measurement timebase: timestamps are `Stopwatch` ticks.</summary>
    public long TicksPerSecond => Stopwatch.Frequency;

    /// <summary>Most-reporting mouse's timestamps from the current session, oldest first.</summary>
    public IReadOnlyList<long> Reports => _byMouse.Values.MaxBy(r => r.Count) ?? new List<long>();

    public bool Start()
    {
        Stop();
        // A new session drops every earlier timestamp.
        _byMouse.Clear();

        Window? window = Application.Current?.MainWindow;
        if (window == null)
        {
            return false;
        }

        nint handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero || HwndSource.FromHwnd(handle) is not { } source)
        {
            return false;
        }

        // The hook goes on before registering, so no report arrives unseen; it is removed again if
        // registering fails.
        source.AddHook(OnMessage);
        if (!RawMouseInput.Register(handle))
        {
            source.RemoveHook(OnMessage);
            return false;
        }

        _source = source;
        return true;
    }

    public void Stop()
    {
        if (_source == null)
        {
            return;
        }

        RawMouseInput.Unregister();
        _source.RemoveHook(OnMessage);
        _source = null;
    }

    private IntPtr OnMessage(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // WM_INPUT
        if (msg == 0x00FF)
        {
            // Timestamp taken before decoding, so read time doesn't shift the measured interval.
            long now = Stopwatch.GetTimestamp();
            if (RawMouseInput.TryReadMove(lParam, out nint device))
            {
                if (!_byMouse.TryGetValue(device, out List<long>? reports))
                {
                    _byMouse[device] = reports = new List<long>();
                }

                reports.Add(now);
            }
        }

        // Zero with handled left false lets the window's normal processing still see the message.
        return IntPtr.Zero;
    }
}
