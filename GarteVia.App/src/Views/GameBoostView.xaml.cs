/*
 * A WPF user control with no code-behind logic beyond loading its XAML.
 */
using System.Windows.Controls;

namespace GarteVia.App.Views;

public partial class GameBoostView : UserControl
{
    public GameBoostView()
    {
        InitializeComponent();
    }
}
