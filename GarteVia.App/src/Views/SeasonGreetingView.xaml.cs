/*
 * A greeting panel that can close through OnClose, the Escape key, or a timer. Each time the panel
 * becomes visible, the timer starts with the AutoClose delay and focus moves to CloseButton. When
 * the panel is hidden, the timer stops. Close stops the timer and runs the close command of a
 * ChristmasViewModel DataContext if the command allows it. It then raises Closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using GarteVia.Presentation.Pages;

namespace GarteVia.App.Views;

public partial class SeasonGreetingView : UserControl
{
    public static readonly TimeSpan TrayShownFor = TimeSpan.FromSeconds(20);

    public SeasonGreetingView()
    {
        InitializeComponent();
        _auto.Tick += (_, _) => Close();
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                // A null AutoClose leaves the panel open until it is closed by hand. The delay is
                // read again on every showing.
                if (AutoClose is { } after)
                {
                    _auto.Interval = after;
                    _auto.Start();
                }
                // The focus call is queued rather than run inline, so it happens after the
                // visibility change has been handled.
                Dispatcher.BeginInvoke(() => CloseButton.Focus(), DispatcherPriority.Input);
            }
            else
            {
                _auto.Stop();
            }
        };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        };
    }

    private readonly DispatcherTimer _auto = new();

    public TimeSpan? AutoClose { get; set; }

    public event EventHandler? Closed;

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    public void Close()
    {
        _auto.Stop();
        // With any other DataContext, or when the command refuses, only Closed is raised.
        if (DataContext is ChristmasViewModel christmas &&
            christmas.CloseGreetingCommand.CanExecute(null))
        {
            christmas.CloseGreetingCommand.Execute(null);
        }
        Closed?.Invoke(this, EventArgs.Empty);
    }
}
