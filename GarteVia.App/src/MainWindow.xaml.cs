/*
 * Hosts the app shell in a Fluent window. Attach makes a ShellViewModel the DataContext, hides the
 * loading panel, and subscribes so that the details panel animates in and the upgrade,
 * quick-optimise and update sheets take keyboard focus when they open. Ctrl+K and Ctrl+F open the
 * command palette, and Escape closes one open layer per press, in a fixed order. Scrim clicks are
 * passed to the shell with their click count. When the page changes, the new page scrolls to the
 * top and, if motion is enabled, animates in.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GarteVia.App.Controls;
using GarteVia.App.Services;
using GarteVia.App.Views;
using GarteVia.Presentation;
using GarteVia.Presentation.QuickOptimise;
using GarteVia.Presentation.Updates;
using GarteVia.Presentation.Upgrade;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Controls;
using Clipboard = System.Windows.Clipboard;
using ContentDialogResult = Wpf.Ui.Controls.ContentDialogResult;
using TextBox = System.Windows.Controls.TextBox;

namespace GarteVia.App
{
    public partial class MainWindow : FluentWindow
    {
        /// <summary>
        /// Stays null until Attach, so palette shortcuts, Escape and shell property handling do
        /// nothing before then.
        /// </summary>
        private ShellViewModel? _shell;

        public ContentDialogHost DialogHostControl => DialogHost;

        public SnackbarPresenter SnackbarPresenterControl => Snackbar;

        public MainWindow()
        {
            InitializeComponent();
            // The backdrop comes from the theme service and is set after InitializeComponent has
            // built the XAML.
            WindowBackdropType = WpfThemeService.Backdrop;

            // Both shortcuts share one handler. ActionCommand always reports it can execute, so
            // the binding always fires and OpenPalette decides whether anything happens.
            InputBindings.Add(new KeyBinding(new ActionCommand(OpenPalette), Key.K, ModifierKeys.Control));
            InputBindings.Add(new KeyBinding(new ActionCommand(OpenPalette), Key.F, ModifierKeys.Control));
            // PreviewKeyDown tunnels down from the window, so Escape reaches this handler before
            // the focused control can consume it.
            PreviewKeyDown += OnPreviewKeyDown;
        }

        private void OnProfileClick(object sender, RoutedEventArgs e)
        {
            // The placement target is set on every click, right before opening, so the menu is
            // anchored to the profile button.
            ProfileMenu.PlacementTarget = ProfileButton;
            ProfileMenu.IsOpen = true;
        }

        private void OpenPalette()
        {
            // The palette opens only once a shell is attached and its IsMain is true; otherwise
            // the shortcut is ignored.
            if (_shell is not { IsMain: true } shell)
            {
                return;
            }

            shell.Palette.Open(null);
            // Focus is queued at Input priority instead of being set inline, so it runs after the
            // dispatcher has processed the work queued by the open call.
            _ = Dispatcher.InvokeAsync(Palette.FocusBox, DispatcherPriority.Input);
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only Escape is handled, and only once a shell is attached.
            if (e.Key != Key.Escape || _shell is not { } shell)
            {
                return;
            }

            // The chain sets precedence and closes exactly one layer per press. For example, with
            // both the palette and details open, the first Escape closes the palette and the
            // second closes details.
            if (shell.Palette.IsOpen)
            {
                shell.Palette.Close();
            }
            else if (shell.UpgradeScreen is { IsOpen: true } upgrade)
            {
                upgrade.CloseCommand.Execute(null);
            }
            else if (shell.UpdateScreen is { IsOpen: true } update)
            {
                update.CloseCommand.Execute(null);
            }
            else if (shell.QuickOptimiseScreen is { IsOpen: true } quick)
            {
                // The quick-optimise sheet can refuse to close. Even then, the press falls through
                // to mark the event handled, so a lower layer does not close in its place.
                if (quick.CloseCommand.CanExecute(null))
                {
                    quick.CloseCommand.Execute(null);
                }
            }
            else if (shell.IsConfiguring)
            {
                shell.CloseConfigureCommand.Execute(null);
            }
            else if (shell.IsDetailsOpen)
            {
                shell.CloseDetailsCommand.Execute(null);
            }
            else if (shell.IsNavMenuOpen)
            {
                shell.CloseNavMenuCommand.Execute(null);
            }
            else
            {
                // When nothing is open, the key stays unhandled and continues to the rest of the
                // window.
                return;
            }

            e.Handled = true;
        }

        private void OnPaletteScrimClick(object sender, MouseButtonEventArgs e) => Scrim(ShellViewModel.Scrim.Palette, e);

        private void OnConfigureScrimClick(object sender, MouseButtonEventArgs e) => Scrim(ShellViewModel.Scrim.Configure, e);

        private void OnUpgradeScrimClick(object sender, MouseButtonEventArgs e) => Scrim(ShellViewModel.Scrim.Upgrade, e);

        private void OnQuickOptimiseScrimClick(object sender, MouseButtonEventArgs e) => Scrim(ShellViewModel.Scrim.Quick, e);

        private void OnUpdateScrimClick(object sender, MouseButtonEventArgs e) => Scrim(ShellViewModel.Scrim.Update, e);

        private void OnDetailsScrimClick(object sender, MouseButtonEventArgs e) => Scrim(ShellViewModel.Scrim.Details, e);

        private void OnNavMenuScrimClick(object sender, MouseButtonEventArgs e) => Scrim(ShellViewModel.Scrim.NavMenu, e);

        private void OnGreetingScrimClick(object sender, MouseButtonEventArgs e)
        {
            // Only clicks on the scrim itself close the greeting. Clicks that bubble up from
            // content inside it have another OriginalSource and are ignored.
            if (ReferenceEquals(e.OriginalSource, sender))
            {
                Greeting.Close();
                e.Handled = true;
            }
        }

        private void Scrim(ShellViewModel.Scrim scrim, MouseButtonEventArgs e)
        {
            // The click count is passed through. The event is marked handled even when no shell is
            // attached.
            _shell?.ScrimClicked(scrim, e.ClickCount);
            e.Handled = true;
        }

        private void OnShellPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Of all shell property changes, only IsDetailsOpen drives this layer.
            if (e.PropertyName != nameof(ShellViewModel.IsDetailsOpen) || _shell == null)
            {
                return;
            }

            if (_shell.IsDetailsOpen)
            {
                // The layer becomes visible before the animations start so they can be seen. The
                // fades restart from 0 on every open, and focus then moves into the panel.
                DetailsLayer.Visibility = Visibility.Visible;
                Motion.To(DetailsShift, TranslateTransform.XProperty, 0, 520, 40, Motion.Settle);
                Motion.To(DetailsPanel, OpacityProperty, 1, 200, from: 0);
                Motion.To(DetailsScrim, OpacityProperty, 1, 200, from: 0);
                DetailsPanel.Focus();
            }
            else
            {
                // Closing collapses the layer at once, with no exit animation.
                DetailsLayer.Visibility = Visibility.Collapsed;
            }
        }

        private void OnPageChanged(object? sender, DataTransferEventArgs e)
        {
            // Everything (the rebuilt page included) is measured before this runs, so the jump lands.
            _ = Dispatcher.InvokeAsync(() => FirstScrollViewer(PageHost)?.ScrollToTop(), DispatcherPriority.Loaded);

            // The scroll reset above is queued whether or not motion is enabled. Only the entrance
            // animations depend on it.
            if (!Motion.IsEnabled)
            {
                return;
            }

            Motion.To(PageHost, OpacityProperty, 1, 220, from: 0);
            Motion.To(PageShift, TranslateTransform.YProperty, 0, 560, 14, Motion.Settle);
            // The cascade is queued at Loaded priority, like the scroll reset, so it runs once the
            // new page's layout is done.
            _ = Dispatcher.InvokeAsync(() => Motion.Cascade(PageHost), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Searches the visual tree depth-first and returns the first ScrollViewer found, or null.
        /// ScrollViewers that belong to a text box's template are skipped, so a text field on the
        /// page is never the one scrolled to the top.
        /// </summary>
        private static ScrollViewer? FirstScrollViewer(DependencyObject root)
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is ScrollViewer { TemplatedParent: not TextBoxBase } viewer)
                {
                    return viewer;
                }

                if (FirstScrollViewer(child) is { } nested)
                {
                    return nested;
                }
            }

            return null;
        }

        /// <summary>The shell exists by the first frame of the first window: the loading panel covers the page only.</summary>
        public void Attach(ShellViewModel shell)
        {
            ArgumentNullException.ThrowIfNull(shell);

            _shell = shell;
            DataContext = shell;
            shell.PropertyChanged += OnShellPropertyChanged;
            // Each sub-screen is optional and is wired only if present. Its handler fires on every
            // IsOpen change but acts only when the screen has just opened, moving focus to the
            // first focusable element in the matching sheet.
            if (shell.UpgradeScreen is { } upgrade)
            {
                upgrade.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(UpgradeViewModel.IsOpen) && upgrade.IsOpen)
                    {
                        _ = Dispatcher.InvokeAsync(() => Upgrade.MoveFocus(new(FocusNavigationDirection.First)), DispatcherPriority.Input);
                    }
                };
            }

            if (shell.QuickOptimiseScreen is { } quick)
            {
                quick.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(QuickOptimiseViewModel.IsOpen) && quick.IsOpen)
                    {
                        _ = Dispatcher.InvokeAsync(() => QuickOptimise.MoveFocus(new(FocusNavigationDirection.First)), DispatcherPriority.Input);
                    }
                };
            }

            if (shell.UpdateScreen is { } update)
            {
                update.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(UpdateViewModel.IsOpen) && update.IsOpen)
                    {
                        _ = Dispatcher.InvokeAsync(() => UpdateSheet.MoveFocus(new(FocusNavigationDirection.First)), DispatcherPriority.Input);
                    }
                };
            }

            // The loading panel is hidden only after every subscription is in place.
            LoadingPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>Surfaces a startup failure in the loading panel rather than a dead white window.</summary>
        public void ShowStartupError(string message)
        {
            // Only the spinner is hidden. The loading panel stays visible and shows the message as
            // its text.
            LoadingRing.Visibility = Visibility.Collapsed;
            LoadingText.Text = message;
        }

        /// <summary>
        /// A minimal ICommand for key bindings. CanExecute is always true, so CanExecuteChanged has
        /// empty accessors and never fires.
        /// </summary>
        private sealed class ActionCommand : ICommand
        {
            private readonly Action _action;

            public ActionCommand(Action action)
            {
                _action = action;
            }

            public event EventHandler? CanExecuteChanged
            {
                add { }
                remove { }
            }

            public bool CanExecute(object? parameter) => true;

            public void Execute(object? parameter) => _action();
        }
    }
}
