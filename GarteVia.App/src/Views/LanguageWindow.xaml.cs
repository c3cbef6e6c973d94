using GarteVia.App.Localization;
using GarteVia.Presentation.Pages;
using Wpf.Ui.Controls;

namespace GarteVia.App.Views;

/// <summary>
/// The language prompt shown before the first window - a choice closes it with a positive result.
/// </summary>
public partial class LanguageWindow : FluentWindow
{
    public LanguageWindow(LanguagePickerViewModel picker)
    {
        // Checked first, since the handlers below capture the picker.
        ArgumentNullException.ThrowIfNull(picker);
        InitializeComponent();
        // One font family for every language, so each choice renders in its own script.
        FontFamily = LanguageFonts.AllLanguages;
        DataContext = picker;
        // Setting DialogResult closes a window shown with ShowDialog, so any choice ends the
        // prompt.
        picker.Chosen += (_, _) => DialogResult = true;
        // Focus the bound selection's item on show, so arrows/Enter work at once.
        Loaded += (_, _) =>
        {
            // The container exists only once items are generated; before that, or with no
            // selection, nothing gets focus.
            if (Choices.ItemContainerGenerator.ContainerFromItem(picker.Selected)
                    is System.Windows.Controls.ListBoxItem item)
                item.Focus();
        };
    }
}
