/*
 * Renders a list of answer segments as wrapped text, turning each segment that carries a tweak id
 * into a clickable link that runs a shared command. Both dependency properties share one change
 * callback, so setting either the segments or the command clears all inlines and rebuilds them
 * from scratch. Links built before the command is set get it on the next rebuild.
 */
using System;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using GarteVia.Core.Ai;
using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;

namespace GarteVia.App.Controls;

/// <summary>
/// The model's answer, with the tweaks it pointed at as links.
/// </summary>
public sealed class AnswerText : TextBlock
{
    public AnswerText() => TextWrapping = System.Windows.TextWrapping.Wrap;

    public static readonly DependencyProperty SegmentsProperty = DependencyProperty.Register(
        "Segments", typeof(IEnumerable), typeof(AnswerText), new PropertyMetadata(null, (d, _) => ((AnswerText)d).Rebuild()));

    public static readonly DependencyProperty LinkCommandProperty = DependencyProperty.Register(
        "LinkCommand", typeof(ICommand), typeof(AnswerText), new PropertyMetadata(null, (d, _) => ((AnswerText)d).Rebuild()));

    public IEnumerable? Segments { get => (IEnumerable?)GetValue(SegmentsProperty); set => SetValue(SegmentsProperty, value); }
    public ICommand? LinkCommand { get => (ICommand?)GetValue(LinkCommandProperty); set => SetValue(LinkCommandProperty, value); }

    private void Rebuild()
    {
        Inlines.Clear();
        // A null Segments value, or items that are not AiSegment, add nothing, so the block stays
        // empty after the clear above.
        foreach (var s in Segments?.OfType<AiSegment>() ?? [])
        {
            // Link text is not split on newlines; the whole segment becomes one run inside the
            // hyperlink.
            if (s.Tweak is TweakId id)
            {
                var link = new Hyperlink(new Run(s.Text))
                {
                    Command = LinkCommand,
                    CommandParameter = id,
                    ToolTip = Loc.T("Open this tweak's card. Nothing is turned on."),
                    FontWeight = FontWeights.SemiBold,
                };
                link.SetResourceReference(TextElement.ForegroundProperty, "CtAccentText");
                AutomationProperties.SetName(link, Loc.T($"Open {s.Text}"));
                Inlines.Add(link);
                continue;
            }
            // Plain text is split on newlines so each break becomes a LineBreak. For example,
            // "a\n\nb" gives the pieces "a", "" and "b", which become Run a, LineBreak, LineBreak,
            // Run b. An empty piece adds no Run but keeps its break.
            var lines = s.Text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (i > 0) Inlines.Add(new LineBreak());
                if (lines[i].Length > 0) Inlines.Add(new Run(lines[i]));
            }
        }
    }
}
