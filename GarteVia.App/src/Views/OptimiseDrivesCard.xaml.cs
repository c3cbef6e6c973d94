/*
 * A WPF user control whose constructor does nothing but load its XAML.
 */
using System.Windows.Controls;

namespace GarteVia.App.Views;

public partial class OptimiseDrivesCard : UserControl
{
    public OptimiseDrivesCard()
    {
        InitializeComponent();
    }
}
