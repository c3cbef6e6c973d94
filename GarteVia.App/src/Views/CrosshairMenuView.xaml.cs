namespace GarteVia.App.Views;

/// <summary>
/// The crosshair page's slide-out menu.
/// </summary>
public partial class CrosshairMenuView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Builds the XAML-declared controls; the menu has no code-behind logic of its own.
    /// </summary>
    public CrosshairMenuView()
    {
        InitializeComponent();
    }
}
