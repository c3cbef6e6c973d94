using System.Windows;
using System.Windows.Controls;

namespace GarteVia.App.Views;

/// <summary>
/// Software upgrades. The table's own header scrolls away with its rows; a pinned copy is shown
/// while that header is above the top of the visible area and the table is still in view.
/// </summary>
public partial class UpgradeView : UserControl
{
    public UpgradeView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shows or hides the pinned header; if the positions can't be translated, it stays hidden.
    /// </summary>
    private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Before layout or with an empty table the positions mean nothing, so the pinned header
        // keeps its current state.
        if (!IsLoaded || Table.ActualHeight <= 0)
        {
            return;
        }

        try
        {
            double header = TableHeader.TranslatePoint(new Point(0, 0), Scroll).Y;
            double bottom = Table.TranslatePoint(new Point(0, Table.ActualHeight), Scroll).Y;
            // Pinned only while the real header is above the top and more than one header height
            // of the table is still visible below it.
            bool stuck = header < 0 && bottom > TableHeader.ActualHeight;
            StickyHeader.Visibility = stuck ? Visibility.Visible : Visibility.Collapsed;
            // Right margin grows by the vertical scrollbar's width, so the pinned copy lines up
            // with the table instead of running under the bar.
            StickyHeader.Margin = new Thickness(28, 0, 28 + Math.Max(0, Scroll.ActualWidth - Scroll.ViewportWidth), 0);
        }
        catch (InvalidOperationException)
        {
            StickyHeader.Visibility = Visibility.Collapsed;
        }
    }
}
