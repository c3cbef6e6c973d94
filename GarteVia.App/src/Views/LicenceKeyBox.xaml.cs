using System.Windows.Controls;

namespace GarteVia.App.Views;

/// <summary>
/// The one shared licence key field.
/// </summary>
public partial class LicenceKeyBox : UserControl
{
    /// <summary>
    /// Builds the field from its XAML; the code-behind holds no logic beyond this.
    /// </summary>
    public LicenceKeyBox()
    {
        InitializeComponent();
    }
}
