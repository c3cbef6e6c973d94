namespace GarteVia.App.Views;

/// <summary>
/// The graphics-driver change in progress.
/// </summary>
public partial class DriverChangeCard : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Builds the XAML-declared card; progress is shown through bindings.
    /// </summary>
    public DriverChangeCard()
    {
        InitializeComponent();
    }
}
