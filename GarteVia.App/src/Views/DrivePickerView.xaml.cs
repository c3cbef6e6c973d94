namespace GarteVia.App.Views;

// A drop-down of drives: a toggle button that opens a popup list.
public partial class DrivePickerView : System.Windows.Controls.UserControl
{
    public DrivePickerView()
    {
        // Builds the toggle button and popup list declared in XAML.
        InitializeComponent();
    }

    // Picking a drive - through the keyboard as well - is what closes the list.
    private void OnPicked(object? sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Only a newly added selection closes the list; a cleared selection leaves it open.
        if(e.AddedItems.Count > 0 && PickButton.IsChecked == true)
        {
            PickButton.IsChecked = false;
        }
    }
}
