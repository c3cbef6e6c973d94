using System.Windows.Controls;

namespace GarteVia.App.Views;

/// <summary>
/// The plan lock seam's one shared view.
/// </summary>
public partial class PlanLockNotice : UserControl
{
    /// <summary>
    /// Builds the notice from its XAML; the code-behind holds no logic beyond this.
    /// </summary>
    public PlanLockNotice()
    {
        InitializeComponent();
    }
}
