/*
 * Code-behind for BackupsView; it only loads its XAML-defined content.
 */
using System.Windows.Controls;



namespace GarteVia.App.Views
{
    public partial class BackupsView : UserControl
    {
        public BackupsView()
        {
            InitializeComponent();
        }
    }
}
