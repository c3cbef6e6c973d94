// Stand-in for the WPF-UI library: a snackbar service that shows one message at a time in a
// presenter control of the window and clears it after its timeout.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Controls
{
    /// <summary>The place in the window where the snackbar service puts its message.</summary>
    public class SnackbarPresenter : ContentControl
    {
    }

    /// <summary>Base of a snackbar icon; the icon paints with Foreground.</summary>
    public abstract class IconElement : FrameworkElement
    {
        public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty.AddOwner(typeof(IconElement));

        public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
    }
}

namespace Wpf.Ui
{
    public interface ISnackbarService
    {
        void Show(string title, string message, ControlAppearance appearance, IconElement? icon, TimeSpan timeout);
    }

    public class SnackbarService : ISnackbarService
    {
        private SnackbarPresenter? _presenter;
        private DispatcherTimer? _timer;

        public void SetSnackbarPresenter(SnackbarPresenter presenter)
        {
            _presenter = presenter;
            _timer = new DispatcherTimer(DispatcherPriority.Normal, presenter.Dispatcher);
            _timer.Tick += (_, _) =>
            {
                _timer.Stop();
                presenter.Content = null;
            };
        }

        /// <summary>A newer message replaces the one shown and restarts the timeout.</summary>
        public void Show(string title, string message, ControlAppearance appearance, IconElement? icon, TimeSpan timeout)
        {
            if (_presenter is null || _timer is null)
                return;
            var row = new DockPanel();
            if (icon is not null)
            {
                icon.Margin = new Thickness(0, 0, 12, 0);
                row.Children.Add(icon);
            }
            row.Children.Add(new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = title, FontWeight = FontWeights.SemiBold },
                    new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                },
            });
            var card = new Border { Child = row, Padding = new Thickness(16), Margin = new Thickness(24), MaxWidth = 520, BorderThickness = new Thickness(1), BorderBrush = Brushes.Gray };
            card.SetResourceReference(Border.BackgroundProperty, "ApplicationBackgroundBrush");
            _presenter.Content = card;
            _timer.Stop();
            _timer.Interval = timeout;
            _timer.Start();
        }
    }
}
