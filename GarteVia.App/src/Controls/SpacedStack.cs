using System.Windows;
using System.Windows.Controls;

namespace GarteVia.App.Controls;

/// <summary>
/// A centered column that keeps its children a fixed gap apart <em>and</em> honors visibility: a collapsed
/// child takes no room, so a plain <c>StackPanel</c>'s hand-tuned <c>Margin="0,24,0,0"</c> either stacks
/// gaps (for hidden inline-run rows) or leaves a hole (when a row is hidden).
/// </summary>
public sealed class SpacedStack : Panel
{
    public static readonly DependencyProperty SpacingProperty =
        DependencyProperty.Register(nameof(Spacing), typeof(double), typeof(SpacedStack),
            new FrameworkPropertyMetadata(24d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty TrailingProperty =
        DependencyProperty.Register(nameof(Trailing), typeof(bool), typeof(SpacedStack),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double Spacing
    {
        get => (double)GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    public bool Trailing
    {
        get => (bool)GetValue(TrailingProperty);
        set => SetValue(TrailingProperty, value);
    }

    /// <summary>
    /// A collapsed child measures to zero height, so zero height alone counts as hidden, including
    /// for a visible child that has no content.
    /// </summary>
    private static bool Shows(UIElement child) => child.DesiredSize.Height > 0;

    protected override Size MeasureOverride(Size availableSize)
    {
        double width = 0, height = 0;
        var shown = 0;
        foreach (UIElement child in InternalChildren)
        {
            // Children are given unlimited height so each reports its natural height, which the
            // stack then sums.
            child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
            if (!Shows(child)) continue;   // the child decides what "collapsed" means — no visibility enum to leak
            height += (shown > 0 ? Spacing : 0) + child.DesiredSize.Height;
            width = Math.Max(width, child.DesiredSize.Width);
            shown++;
        }
        // Trailing adds one gap after the last shown child, and only when at least one child is
        // shown, so an empty stack measures to zero.
        return new Size(width, height + (Trailing && shown > 0 ? Spacing : 0));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double y = 0;
        var shown = 0;
        foreach (UIElement child in InternalChildren)
        {
            // Hidden children still get an Arrange call, with zero height at the current y, so
            // they don't keep a stale rect.
            if (!Shows(child)) { child.Arrange(new Rect(0, y, finalSize.Width, 0)); continue; }
            y += shown > 0 ? Spacing : 0;
            child.Arrange(new Rect(0, y, finalSize.Width, child.DesiredSize.Height));
            y += child.DesiredSize.Height;
            shown++;
        }
        return finalSize;
    }
}
