/*
 * Primary-button clicks do nothing while CanConfirm is false; every other button goes through the
 * base handling.
 */
using Wpf.Ui.Controls;

namespace GarteVia.App.Controls;

/// <summary>Content dialog whose primary button respects <see cref="CanConfirm"/> (e.g. awaiting reboot).</summary>
public sealed class GatedContentDialog : ContentDialog
{
    /// <summary>
    /// The resource reference gives this subclass the base ContentDialog style.
    /// </summary>
    public GatedContentDialog(ContentDialogHost host) : base(host) => SetResourceReference(StyleProperty, typeof(ContentDialog));

    public bool CanConfirm { get; set; } = true;

    protected override void OnButtonClick(ContentDialogButton button)
    {
        if (button == ContentDialogButton.Primary && !CanConfirm)
            return;
        base.OnButtonClick(button);
    }
}
