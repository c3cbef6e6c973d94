namespace GarteVia.App.Views;

/// <summary>
/// The main page - the app's current state at a glance, with most things a button.
/// </summary>
public partial class DashboardView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Builds the XAML-declared dashboard; the page has no code-behind logic.
    /// </summary>
    public DashboardView()
    {
        InitializeComponent();
    }
}
