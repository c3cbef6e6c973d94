/*
 * Keeps a timer tools card's resolution reading current while the card is visible. On becoming
 * visible, it refreshes the resolution and options once and starts a two-second timer. The timer
 * repeats the resolution refresh until the card is hidden.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GarteVia.Presentation.Pages;

namespace GarteVia.App.Views;

public partial class TimerToolsCard : UserControl
{
    private readonly DispatcherTimer _refresh = new()
    {
        Interval = TimeSpan.FromSeconds(2)
    };

    public TimerToolsCard()
    {
        InitializeComponent();
        _refresh.Tick += (_, _) => Tools?.RefreshResolutionCommand.Execute(null);
        IsVisibleChanged += OnIsVisibleChanged;
    }

    /// <summary>
    /// Null when the DataContext is not a TimerToolsViewModel, in which case every refresh is
    /// skipped.
    /// </summary>
    private TimerToolsViewModel? Tools => DataContext as TimerToolsViewModel;

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible)
        {
            Tools?.RefreshResolutionCommand.Execute(null);
            Tools?.RefreshOptions();
            _refresh.Start();
        }
        else
        {
            _refresh.Stop();
        }
    }
}
