/*
 * A user control whose constructor only builds the content declared in its markup.
 */
using System.Windows.Controls;

namespace GarteVia.App.Views;

public partial class UpdateView : UserControl
{
    public UpdateView()
    {
        InitializeComponent();
    }
}
