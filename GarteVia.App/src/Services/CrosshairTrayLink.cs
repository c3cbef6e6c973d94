using System.ComponentModel;
using System.Diagnostics;
using GarteVia.Core.Crosshair;
using GarteVia.Core.Engine;
using GarteVia.Core.Timing;
using GarteVia.Platform.Processes;
using GarteVia.Presentation.Services;

namespace GarteVia.App.Services;

/// <summary>
/// Keeps the crosshair on after the window closes by handing it off to a tray copy.
/// </summary>
internal sealed class CrosshairTrayLink : ICrosshairTrayLink
{
    private readonly IEngineLog _log;
    private static Mutex? s_open;

    public CrosshairTrayLink(IEngineLog log)
    {
        _log = log;
    }

    /// <summary>
    /// Marks the window as open; HandOff lets go of the mark before deciding.
    /// </summary>
    public static void MarkAppOpen()
    {
        // The named mutex lives as long as this handle; other copies only see the window as open
        // while it is held.
        s_open ??= new Mutex(false, CrosshairTrayHandoff.AppOpenName);
    }

    public void HandOff()
    {
        // The mark is released first, so the open check below doesn't count this window and sees
        // only other open windows.
        s_open?.Dispose();
        s_open = null;
        // LeaveToWindow and LeaveToTray end here; every other outcome falls through to starting a new tray
        // copy.
        switch (CrosshairTrayHandoff.HandOff(NamedObjects.MutexExists(CrosshairTrayHandoff.AppOpenName),
            NamedObjects.MutexExists(CrosshairTrayHandoff.TrayCanHostName)))
        {
            case CrosshairHandOff.LeaveToWindow:
                return;
            case CrosshairHandOff.LeaveToTray:
                _log.Info("Crosshair: the tray copy that's already running keeps it on.");
                return;
        }

        // a tray copy from an older version can't host the crosshair, so a new one starts beside it
        if (NamedObjects.MutexExists(TrayHost.PlainTrayName) || NamedObjects.MutexExists(TrayHost.TimerTrayName))
        {
            _log.Info("Crosshair: an older version's tray copy is running; a tray copy for the " +
                    "crosshair starts beside it.");
        }

        string? own = Environment.ProcessPath;
        // Only this program's own executable is relaunched; an unknown or foreign path stops the
        // hand-off.
        if (own == null || !TrayHoldCommand.IsOwnExe(own))
        {
            _log.Warn("Crosshair: Sample Utility's location couldn't be read, so the crosshair couldn't " +
                    "be kept on from the tray.");
            return;
        }

        string arguments = $"{TrayHoldCommand.TrayFlag} {CrosshairTrayHandoff.CrosshairFlag}";

        // an elevated copy starts the tray copy without administrator rights
        string? failed = Environment.IsPrivilegedProcess ?
            UnelevatedStart.Run(own, arguments) : StartHere(own, arguments);

        if (failed == null)
        {
            _log.Info("Crosshair: kept on from the tray (a tray copy without administrator rights).");
        }
        else
        {
            _log.Warn($"Crosshair: the tray copy couldn't be started ({failed}), so the crosshair " +
                    "went off with the window.");
        }
    }

    /// <summary>
    /// Returns null on success, otherwise a reason that goes into the warning.
    /// </summary>
    private static string? StartHere(string exe, string arguments)
    {
        try
        {
            // Disposing the Process object only frees the handle; the started copy keeps running.
            using var tray = Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = false });

            return tray == null ? "it didn't start" : null;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            return e.Message;
        }
    }
}
