/*
 * Tracks whether the window is focused and whether it is minimized. Both values are seeded from
 * the window's current state and then updated from its activation and state events. Each event
 * raises Changed, even when neither value differs.
 */
using System;
using System.Windows;
using GarteVia.Presentation.Services;

namespace GarteVia.App.Services;

public sealed class WpfWindowActivity : IWindowActivity
{
    /// <summary>
    /// The fields are volatile so that readers on other threads see the latest values written by
    /// the event handlers.
    /// </summary>
    private volatile bool _active;
    private volatile bool _minimized;

    public WpfWindowActivity(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        _active = window.IsActive;
        _minimized = window.WindowState == WindowState.Minimized;
        // Each handler replaces only its own flag and carries over the current value of the other.
        window.Activated += (_, _) => Set(true, _minimized);
        window.Deactivated += (_, _) => Set(false, _minimized);
        window.StateChanged += (_, _) => Set(_active, window.WindowState == WindowState.Minimized);
    }

    public bool IsActive => _active;

    public bool IsMinimized => _minimized;

    public event EventHandler? Changed;

    private void Set(bool active, bool minimized)
    {
        _active = active;
        _minimized = minimized;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
