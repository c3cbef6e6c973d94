namespace GarteVia.App.Services;

using System;
using Wpf.Ui;
using Wpf.Ui.Controls;
using Threading = System.Windows.Threading;
using GarteVia.App.Controls;
using GarteVia.Presentation.Services;

/// <summary>
/// Small popups for finished / warning / error messages, with an icon tinted from the live theme.
/// The snackbar service owns the host, so calling from anywhere just means the dispatcher.
/// </summary>
public sealed class WpfToastService : IToastService
{
    private readonly ISnackbarService snackbar;
    private readonly Threading.Dispatcher dispatcher;

    public WpfToastService(ISnackbarService snackbar, Threading.Dispatcher dispatcher)
    {
        this.snackbar = snackbar;
        this.dispatcher = dispatcher;
    }

    public void Show(ToastKind kind, string title, string message)
    {
        // Display time grows with severity: 4 s for success and info, 6 s for warnings, 10 s for
        // errors.
        var (symbol, colour, seconds) = kind switch
        {
            ToastKind.Success => ("circle-check", "CtPillGreenFg", 4),
            ToastKind.Warning => ("triangle-alert", "CtRiskModerateFg", 6),
            ToastKind.Error => ("circle-x", "CtRiskHighFg", 10),
            _ => ("info", "CtAccentText", 4),
        };
        // Not awaited, so Show returns at once from any thread. The icon is a UI element and must
        // be created on the dispatcher thread.
        dispatcher.InvokeAsync(() =>
        {
            var icon = new LucideSymbol { Icon = symbol, Size = 22 };
            // A resource reference keeps the tint in step with theme changes.
            icon.SetResourceReference(IconElement.ForegroundProperty, colour);

            snackbar.Show(title, message, ControlAppearance.Secondary, icon, TimeSpan.FromSeconds(seconds));
        });
    }
}
