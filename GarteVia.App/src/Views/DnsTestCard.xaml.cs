namespace GarteVia.App.Views;

/// <summary>
/// The DNS test - a card of its own.
/// </summary>
public partial class DnsTestCard : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Builds the XAML-declared card; the test itself is driven through bindings.
    /// </summary>
    public DnsTestCard()
    {
        InitializeComponent();
    }
}
