namespace GarteVia.App.Views;

/// <summary>
/// Information and controls for a systemwide graphics-driver change.
/// </summary>
public partial class DriverAdviceCard : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Builds the XAML-declared card; it has no code-behind logic.
    /// </summary>
    public DriverAdviceCard()
    {
        InitializeComponent();
    }
}
