using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace GarteVia.App.Views;

// A toggle that opens a popup list; picking an entry closes the popup.
public partial class GpuPickerView : UserControl
{
    public GpuPickerView()
    {
        InitializeComponent();
    }

    private void OnPicked(object sender, SelectionChangedEventArgs e)
    {
        // Only an added item closes the popup, so clearing the selection leaves it open;
        // unchecking the toggle closes the popup.
        if (e.AddedItems.Count > 0 && PickButton.IsChecked == true) PickButton.IsChecked = false;
    }
}
