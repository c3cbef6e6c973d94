/*
 * Lets update code hide, show again or close the main window from any thread by running each
 * request synchronously on the window's dispatcher.
 */
using System.Windows;
using GarteVia.Presentation.Updates;

namespace GarteVia.App.Services;

internal sealed class WpfUpdateHost : IUpdateHost
{
    private readonly Window _window;

    public WpfUpdateHost(Window window) => _window = window;

    public void HideWindow() => _window.Dispatcher.Invoke(_window.Hide);

    public void ShowWindow() => _window.Dispatcher.Invoke(() =>
    {
        _window.Show();
        _window.Activate();
    });

    /// <summary>
    /// The app shuts down with exit code 0 from the UI thread.
    /// </summary>
    public void ExitForUpdate() => _window.Dispatcher.Invoke(() => System.Windows.Application.Current.Shutdown(0));
}
