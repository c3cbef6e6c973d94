/*
 * A WPF user control whose code-behind only loads its XAML at construction.
 */
using System.Windows.Controls;

namespace GarteVia.App.Views;

public partial class MsiModeCard : UserControl
{
    public MsiModeCard()
    {
        InitializeComponent();
    }
}
