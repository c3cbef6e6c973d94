/*
 * Unchecks the sort toggle once a sort option is picked while the toggle is checked.
 */
using System.Windows;
using System.Windows.Controls;

namespace GarteVia.App.Views;

public partial class TweakPageView : UserControl
{
    public TweakPageView() => InitializeComponent();

    private void OnSortPicked(object sender, SelectionChangedEventArgs e)
    {
        // A selection change that only removes items leaves the toggle alone.
        if (e.AddedItems.Count > 0 && SortButton.IsChecked == true)
        {
            SortButton.IsChecked = false;
        }
    }
}
