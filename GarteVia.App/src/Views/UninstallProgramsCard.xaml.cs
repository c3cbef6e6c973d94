/*
 * A user control whose constructor only loads the layout defined in its markup.
 */
using System.Windows.Controls;

namespace GarteVia.App.Views;

public partial class UninstallProgramsCard : UserControl
{
    public UninstallProgramsCard()
    {
        InitializeComponent();
    }
}
