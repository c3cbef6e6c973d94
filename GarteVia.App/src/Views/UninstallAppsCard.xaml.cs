/*
 * Code-behind for a user control whose content comes entirely from its XAML markup.
 */
using System.Windows.Controls;

namespace GarteVia.App.Views;

public partial class UninstallAppsCard : UserControl
{
    public UninstallAppsCard() => InitializeComponent();
}
