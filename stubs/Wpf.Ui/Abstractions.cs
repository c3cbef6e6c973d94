// Stand-in for the WPF-UI library: the app's main window imports this namespace but uses none
// of it, so it holds only the one navigation interface it is named for.
namespace Wpf.Ui.Abstractions.Controls;

public interface INavigationAware
{
}
