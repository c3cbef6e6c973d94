// Stand-in for the WPF-UI library (lepo.co), which no package registry here serves: a plain
// Window and the small controls the app's XAML names, built on WPF's own.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]

namespace Wpf.Ui.Controls;

public enum WindowBackdropType
{
    None,
}

/// <summary>A plain window whose colours follow the theme that ApplicationThemeManager applied.</summary>
public class FluentWindow : Window
{
    public FluentWindow()
    {
        SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
    }

    /// <summary>Kept for the callers; a plain window draws no backdrop.</summary>
    public WindowBackdropType WindowBackdropType { get; set; }
}

/// <summary>The window keeps the system title bar, so this draws nothing.</summary>
public class TitleBar : Control
{
}

/// <summary>A progress bar; IsIndeterminate comes from ProgressBar.</summary>
public class ProgressRing : ProgressBar
{
    public ProgressRing()
    {
        Width = 160;
        Height = 4;
    }
}

/// <summary>A toggle button; the app's switch overrides its OnToggle.</summary>
public class ToggleSwitch : System.Windows.Controls.Primitives.ToggleButton
{
}

public enum InfoBarSeverity
{
    Informational,
    Warning,
    Error,
}
