/*
 * Handles keyboard and mouse input for a command palette. When the view becomes visible, it
 * focuses the search box and selects its text. Up and Down move the model's selection and Enter
 * runs the command. Clicking a row runs that row's item.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using GarteVia.Presentation;



namespace GarteVia.App.Views
{
    public partial class CommandPaletteView : UserControl
    {
        public CommandPaletteView()
        {
            InitializeComponent();
        }

        private CommandPaletteViewModel? Model => DataContext as CommandPaletteViewModel;

        public void FocusBox()
        {
            Box.Focus();
            Box.SelectAll();
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                // Focus is queued rather than set directly, so it runs after the visibility change
                // has been handled.
                Dispatcher.InvokeAsync(FocusBox, System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        private void OnBoxKeyDown(object sender, KeyEventArgs e)
        {
            CommandPaletteViewModel? m = Model;

            if (m == null)
            {
                return;
            }

            switch (e.Key)
            {
                case Key.Down:
                    m.Move(1);
                    break;
                case Key.Up:
                    m.Move(-1);
                    break;
                case Key.Enter:
                    // Passes null, leaving the model to decide what to run; the returned task is
                    // not awaited.
                    m.RunCommand.ExecuteAsync(null);
                    break;
                default:
                    // Other keys return before Handled is set, so typing still reaches the box.
                    return;
            }

            // keep the highlight in view
            if (m.Selected is { } sel)
            {
                List.ScrollIntoView(sel);
            }

            // Marks Up, Down and Enter as handled so the box does not also act on them.
            e.Handled = true;
        }

        private void OnRowClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement { DataContext: PaletteItem item })
            {
                // Passes the clicked row's item explicitly, unlike Enter, which passes null.
                Model?.RunCommand.ExecuteAsync(item);
            }
        }
    }
}
