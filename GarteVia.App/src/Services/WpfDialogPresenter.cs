/*
 * Shows a model-described dialog inside the main window's ContentDialogHost and returns the button
 * that closed it, whether the box was ticked, how long it was open and what was typed. ShowAsync
 * lets one caller through at a time and moves to the UI thread. ShowOnUiThreadAsync builds the
 * content through BuildContent, which also hands back the optional check box and text box. It then
 * starts up to two 250 ms timers, one re-checking the primary-button gate and one counting down an
 * auto-close. Both read one Stopwatch started just before the dialog opens, and both are stopped
 * once it returns.
 */
namespace GarteVia.App.Services;

using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using GarteVia.App.Controls;
using GarteVia.Core.Localization;
using GarteVia.Presentation.Services;
using ContentDialogButton = Wpf.Ui.Controls.ContentDialogButton;
using ContentDialogHost = Wpf.Ui.Controls.ContentDialogHost;
using ContentDialogResult = Wpf.Ui.Controls.ContentDialogResult;
using ControlAppearance = Wpf.Ui.Controls.ControlAppearance;

/// <summary>
/// Dialogs through the ContentDialogHost inside the main window rather than a separate window.
/// One at a time; the caller waits for the answer. The "I understand" box and the type-the-phrase check
/// act as a timed gate on the primary button; Cancel and the close button are never gated.
/// Everything shown comes from the model; this only lays it out.
/// </summary>
public sealed class WpfDialogPresenter : IDialogPresenter
{
    /// <summary>
    /// Invoked on every show, on the UI thread, to get the host the new dialog attaches to.
    /// </summary>
    private readonly Func<ContentDialogHost?> host;
    private readonly Dispatcher dispatcher;
    /// <summary>
    /// Single-slot gate, so a second ShowAsync waits until the first dialog has closed and dialogs
    /// queue instead of stacking.
    /// </summary>
    private readonly SemaphoreSlim _one = new(1, 1);

    public WpfDialogPresenter(Func<ContentDialogHost?> host, Dispatcher dispatcher)
    {
        this.host = host;
        this.dispatcher = dispatcher;
    }

    public async Task<DialogOutcome> ShowAsync(DialogModel model, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(model);

        // If the token is cancelled while waiting, WaitAsync throws before the try is entered, so
        // nothing is released that was never taken.
        await _one.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // InvokeAsync wraps the Task that ShowOnUiThreadAsync returns. The first await yields
            // that task and the second awaits the outcome, so the slot stays held until the dialog
            // has actually closed.
            return await await dispatcher.InvokeAsync(() => ShowOnUiThreadAsync(model, cancellationToken));
        }
        finally
        {
            // Released in finally, so a show that throws or is cancelled does not block every
            // later dialog.
            _one.Release();
        }
    }

    private async Task<DialogOutcome> ShowOnUiThreadAsync(DialogModel model, CancellationToken ct)
    {
        // Both out values are null when the model asks for no acknowledgement or phrase.
        var content = BuildContent(model, out var acknowledge, out var phrase);

        // Close is the default button, and the secondary button is disabled when the model gives
        // it no text.
        var dialog = new GatedContentDialog(host()!)
        {
            Title = model.Title,
            Content = content,
            PrimaryButtonText = model.PrimaryText ?? string.Empty,
            SecondaryButtonText = model.SecondaryText ?? string.Empty,
            CloseButtonText = model.CloseText,
            DefaultButton = ContentDialogButton.Close,
            PrimaryButtonAppearance = model.IsDanger ? ControlAppearance.Danger : ControlAppearance.Primary,
            DialogMaxWidth = 720,
            IsSecondaryButtonEnabled = model.SecondaryText is not null,
        };

        // The one clock behind MinimumWait, the auto-close countdown and the Elapsed value in the
        // outcome.
        var shown = Stopwatch.StartNew();
        DispatcherTimer? gate = null;
        // Evaluate only runs from this block, so MinimumWait is only enforced when there is a box
        // to tick or a phrase to type.
        if (model.AcknowledgeText is not null || model.TypePhrase is not null)
        {
            dialog.CanConfirm = false;
            // Polled because the wait countdown changes with no input event, while the handlers
            // below react to ticking and typing at once. Until the first tick the button is
            // disabled and shows the plain primary text.
            gate = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Normal, (_, __) => Evaluate(), dialog.Dispatcher);
            if (acknowledge is not null)
            {
                acknowledge.Checked += (_, __) => Evaluate();
                acknowledge.Unchecked += (_, __) => Evaluate();
            }
            if (phrase is not null)
                phrase.TextChanged += (_, __) => Evaluate();
            gate.Start();
        }

        DispatcherTimer? autoClose = null;
        // Zero or negative AutoCloseAfter means the dialog stays until answered.
        if (model.AutoCloseAfter > TimeSpan.Zero)
        {
            autoClose = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Normal, (_, __) =>
            {
                var remaining = model.AutoCloseAfter - shown.Elapsed;
                // With AutoCloseAfter 10 s and 3.2 s elapsed, remaining is 6.8, which rounds up to
                // "Close (7)". Math.Max shows 0 instead of a negative count on the last tick.
                dialog.CloseButtonText = $"{model.CloseText} ({Math.Max(0, Math.Ceiling(remaining.TotalSeconds)):0})";
                if (remaining <= TimeSpan.Zero)
                    dialog.Hide(ContentDialogResult.None);
            }, dialog.Dispatcher);
            autoClose.Start();
        }

        try
        {
            var result = await dialog.ShowAsync(ct);
            // Primary counts only if the gate is still met at close time. Secondary counts only if
            // it has text. An auto-close returns None and maps to Close.
            var button = result switch
            {
                ContentDialogResult.Primary when model.PrimaryText is not null && dialog.CanConfirm => DialogButton.Primary,
                ContentDialogResult.Secondary when model.SecondaryText is not null => DialogButton.Secondary,
                _ => DialogButton.Close,
            };
            // IsChecked == true maps an unticked or indeterminate box to false. The phrase is
            // returned as typed, untrimmed, or null when there was no field.
            return new DialogOutcome(button, acknowledge?.IsChecked == true, shown.Elapsed, phrase?.Text);
        }
        finally
        {
            // Stopped whether the show returned or threw, so neither timer keeps ticking against a
            // closed dialog.
            gate?.Stop();
            autoClose?.Stop();
        }

        // The primary button stays disabled until every gate is met, and reads what it still waits for.
        void Evaluate()
        {
            // Positive while the dialog is still inside MinimumWait.
            var left = model.MinimumWait - shown.Elapsed;
            var acknowledged = acknowledge is null || acknowledge.IsChecked == true;
            // Trimmed and case-insensitive, so with TypePhrase "DELETE" the input " delete "
            // matches.
            var typed = phrase is null || string.Equals(phrase.Text.Trim(), model.TypePhrase, StringComparison.OrdinalIgnoreCase);
            var ready = acknowledged && typed && left <= TimeSpan.Zero;

            dialog.CanConfirm = ready;
            // The label shows the countdown first, then the plain text once ready, and otherwise
            // what is still missing. With a 5 s wait and 1.3 s elapsed it reads "(4)". If the box
            // is ticked but the phrase is wrong, it asks for the phrase. It asks for the tick only
            // when the phrase is already right.
            dialog.PrimaryButtonText = left > TimeSpan.Zero
                ? $"{model.PrimaryText} ({Math.Ceiling(left.TotalSeconds):0})"
                : ready
                    ? (model.PrimaryText ?? string.Empty)
                    : typed
                        ? Loc.T($"{model.PrimaryText} (tick the box first)")
                        : Loc.T($"{model.PrimaryText} (type {model.TypePhrase} first)");
        }
    }

    /// <summary>
    /// Stacks, in order, the risk pill, chips, intro, sections, footer, check box and phrase field.
    /// Sections with no lines are skipped, heading and all.
    /// </summary>
    private static UIElement BuildContent(DialogModel model, out CheckBox? acknowledge, out TextBox? phrase)
    {
        var panel = new StackPanel { MaxWidth = 660 };

        // The pill needs both IsDanger and ShowsRisk. The level picks the Extreme or High pair of
        // background and foreground resource keys.
        if (model.IsDanger && model.ShowsRisk)
        {
            var level = model.IsExtreme ? "Extreme" : "High";
            var pill = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 12),
                Child = new TextBlock
                {
                    Text = model.IsExtreme ? Loc.T("Extreme tweak") : Loc.T("High-risk change"),
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                },
            };
            // Resource references, not fixed brushes, so the colours follow a theme change while
            // the dialog is open.
            pill.SetResourceReference(Border.BackgroundProperty, $"CtRisk{level}Bg");
            ((TextBlock)pill.Child).SetResourceReference(TextBlock.ForegroundProperty, $"CtRisk{level}Fg");
            panel.Children.Add(pill);
        }

        var chips = model.Chips;
        if (chips is not null && chips.Count > 0)
        {
            var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            foreach (var chip in chips)
            {
                var c = new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(8, 2, 8, 2),
                    Margin = new Thickness(0, 0, 6, 4),
                    Child = new TextBlock { Text = chip, FontSize = 12 },
                };
                // Only a chip whose text equals the localised "Needs reboot" gets the plain chip
                // background; every other chip gets the warning one.
                c.SetResourceReference(Border.BackgroundProperty, chip == Loc.T("Needs reboot") ? "CtChipBg" : "CtWarnChipBg");
                row.Children.Add(c);
            }
            panel.Children.Add(row);
        }

        panel.Children.Add(Text(model.Intro, 0, 0, 12));

        // Sections are separated by spacing alone — no rules, no stray lines.
        foreach (var section in model.Sections.Where(s => s.Lines.Count > 0))
        {
            // Technical sections start collapsed, in smaller secondary-coloured text.
            if (section.Technical)
            {
                var inner = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
                foreach (var line in section.Lines)
                {
                    var item = Text("• " + line, 8, 0, 2);
                    item.FontSize = 12;
                    item.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
                    inner.Children.Add(item);
                }
                var expander = new Expander
                {
                    Header = section.Heading,
                    IsExpanded = false,
                    Content = inner,
                    Margin = new Thickness(0, 10, 0, 2),
                };
                // Named after the visible heading too, so a screen reader reaches it by the same words.
                AutomationProperties.SetName(expander, section.Heading);
                panel.Children.Add(expander);
            }
            else
            {
                var heading = Text(section.Heading, 0, 8, 4);
                heading.FontWeight = FontWeights.SemiBold;
                panel.Children.Add(heading);
                foreach (var line in section.Lines)
                    panel.Children.Add(Text("• " + line, 8, 0, 2));
            }
        }

        // A null Footer is treated as empty.
        foreach (var line in model.Footer ?? [])
        {
            var footer = Text(line, 0, 8, 0);
            footer.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            panel.Children.Add(footer);
        }

        // Out parameters must be assigned on every path, so both start as null.
        acknowledge = null;
        if (model.AcknowledgeText is not null)
        {
            acknowledge = new CheckBox { Content = model.AcknowledgeText, Margin = new Thickness(0, 16, 0, 0) };
            panel.Children.Add(acknowledge);
        }

        phrase = null;
        if (model.TypePhrase is not null)
        {
            var label = Text(Loc.T($"Type {model.TypePhrase} to continue"), 0, 16, 4);
            label.FontWeight = FontWeights.SemiBold;
            panel.Children.Add(label);
            phrase = new TextBox { MaxWidth = 320, HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 240 };
            AutomationProperties.SetName(phrase, Loc.T($"Type {model.TypePhrase} to continue"));
            panel.Children.Add(phrase);
        }

        // Caps the content at 460 high and scrolls vertically when it is taller.
        return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 460 };
    }

    /// <summary>
    /// Wrapping text with the given left, top and bottom margins; the right margin is always 0.
    /// </summary>
    private static TextBlock Text(string text, double left, double top, double bottom) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(left, top, 0, bottom),
    };
}
