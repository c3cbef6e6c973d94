/*
 * Renders a bordered message box: an icon docked on the left and wrapping text. Background,
 * border, icon and text colours are picked from resource keys according to Kind. Setting Kind,
 * Title or Message rebuilds the content through Update, which also sets the accessible name.
 * Colours are bound as resource references, so they follow later resource changes.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using ControlsBorder = System.Windows.Controls.Border;

namespace GarteVia.App.Controls;

public sealed class Notice : ControlsBorder
{
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(NoticeKind), typeof(Notice),
            new PropertyMetadata(NoticeKind.Info, (d, _) => ((Notice)d).Update()));

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(Notice),
            new PropertyMetadata(null, (d, _) => ((Notice)d).Update()));

    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(nameof(Message), typeof(string), typeof(Notice),
            new PropertyMetadata(null, (d, _) => ((Notice)d).Update()));

    private readonly LucideIcon _icon = new()
    {
        Size = 16,
        Margin = new Thickness(0, 2, 12, 0),
        VerticalAlignment = VerticalAlignment.Top,
    };

    private readonly TextBlock _text = new()
    {
        TextWrapping = TextWrapping.Wrap,
        FontSize = 13,
        LineHeight = 20,
    };

    /// <summary>
    /// Update runs here because property-changed callbacks don't fire for default values; without
    /// it a fresh notice would show no icon or colours.
    /// </summary>
    public Notice()
    {
        CornerRadius = new CornerRadius(10);
        Padding = new Thickness(16, 12, 16, 12);
        BorderThickness = new Thickness(1);
        SnapsToDevicePixels = true;

        var dock = new DockPanel();
        // The text is added last and fills the rest of the dock, so it wraps beside the icon.
        DockPanel.SetDock(_icon, Dock.Left);
        dock.Children.Add(_icon);
        dock.Children.Add(_text);
        Child = dock;

        Update();
    }

    public NoticeKind Kind
    {
        get => (NoticeKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public string? Title
    {
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? Message
    {
        get => (string?)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    private void Update()
    {
        // Info and any unlisted kind fall to the info keys.
        var (background, border, icon, iconKey) = Kind switch
        {
            NoticeKind.Success => ("CtSuccessSoft", "CtSuccessLine", "CtSuccessText", "circle-check"),
            NoticeKind.Warning => ("CtWarningSoft", "CtWarningLine", "CtWarningText", "triangle-alert"),
            NoticeKind.Error => ("CtDangerSoft", "CtDangerLine", "CtDangerText", "circle-x"),
            _ => ("CtInfoSoft", "CtInfoLine", "CtInfoText", "info")
        };

        SetResourceReference(BackgroundProperty, background);
        SetResourceReference(BorderBrushProperty, border);
        _icon.Icon = iconKey;
        _icon.SetResourceReference(LucideIcon.ForegroundProperty, icon);

        // Inlines are rebuilt from scratch on every property change so old runs don't accumulate.
        _text.Inlines.Clear();
        if (!string.IsNullOrEmpty(Title))
        {
            // The two trailing spaces separate the bold title from the message inside one wrapping
            // paragraph.
            var title = new Run(Title + "  ")
            {
                FontWeight = FontWeights.SemiBold,
            };
            title.SetResourceReference(TextElement.ForegroundProperty, "CtTextPrimary");
            _text.Inlines.Add(title);
        }

        var message = new Run(Message ?? string.Empty);
        // With a title, the message is dimmed to secondary text; alone it uses primary.
        message.SetResourceReference(TextElement.ForegroundProperty, string.IsNullOrEmpty(Title) ? "CtTextPrimary" : "CtTextSecondary");
        _text.Inlines.Add(message);

        // Example: Title "Saved" and Message "Done" give "Saved: Done"; with no title, the name is
        // just the message or empty.
        AutomationProperties.SetName(this, string.IsNullOrEmpty(Title) ? Message ?? string.Empty : Title + ": " + Message);
    }
}
