/*
 * A WPF user control with no code-behind beyond loading its XAML markup.
 */
using System.Windows.Controls;

namespace GarteVia.App.Views;

public partial class NetworkRepairCard : UserControl
{
    public NetworkRepairCard()
    {
        InitializeComponent();
    }
}
