using System.Windows;
using System.Windows.Controls;

namespace GarteVia.App.Controls;

/// <summary>Left label, right value. When both fit, the value keeps its natural width and the label takes the rest; when they overflow, the width left after the gap is split between them.</summary>
public sealed class LabelValueRow : Panel
{
    public static readonly DependencyProperty GapProperty = DependencyProperty.Register(
        nameof(Gap), typeof(double), typeof(LabelValueRow),
        new FrameworkPropertyMetadata(12.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double Gap { get => (double)GetValue(GapProperty); set => SetValue(GapProperty, value); }

    /// <summary>
    /// The first child is the label and the second the value; any further children are never
    /// measured or arranged.
    /// </summary>
    private UIElement? Label => base.InternalChildren.Count > 0 ? base.InternalChildren[0] : null;
    private UIElement? Value => base.InternalChildren.Count > 1 ? base.InternalChildren[1] : null;

    // The widths each child is measured and arranged at. Infinite space gives both their natural width; when both fit, the value keeps its own and the label takes what is left after the gap. Otherwise, if the narrower one fits within half of what is left it keeps its natural width and the other takes the rest; if not, the space is shared in proportion to the natural widths.
    private (double label, double value) Split(double available)
    {
        // Natural widths all fit: e.g. 80 + 12 + 40 in 200 gives the label 148 and the value 40.
        if (double.IsInfinity(available) || _label + Gap + _value <= available)
            return double.IsInfinity(available) ? (_label, _value) : (Math.Max(0, available - Gap - _value), _value);
        var left = Math.Max(0, available - Gap);
        // The narrower keeps its width if it takes no more than half the remainder: in 100 with
        // gap 12, label 150 and value 30 give (58, 30).
        if (Math.Min(_label, _value) <= left / 2)
            return _value <= _label ? (left - _value, _value) : (_label, left - _label);
        // Otherwise proportional: label 90 and value 60 in 112 leave 100, split 60/40; two zero
        // widths split evenly.
        var labelWidth = _label + _value <= 0 ? left / 2 : left * _label / (_label + _value);
        return (labelWidth, left - labelWidth);
    }

    // Desired widths gathered at natural size while measuring, for the split.
    private double _label;
    private double _value;

    protected override Size MeasureOverride(Size availableSize)
    {
        var unbounded = new Size(double.PositiveInfinity, double.PositiveInfinity);
        Label?.Measure(unbounded);
        Value?.Measure(unbounded);
        // Natural widths are rounded up and padded by one pixel so text measured at exactly that
        // width does not wrap or clip.
        _label = Label is null ? 0 : Math.Ceiling(Label.DesiredSize.Width) + 1;
        _value = Value is null ? 0 : Math.Ceiling(Value.DesiredSize.Width) + 1;
        var (labelWidth, valueWidth) = Split(availableSize.Width);
        // Re-measuring at the split widths lets a child wrap or trim to the width it will be
        // arranged at.
        Label?.Measure(new Size(labelWidth, double.PositiveInfinity));
        Value?.Measure(new Size(valueWidth, double.PositiveInfinity));
        var height = Math.Max(Label?.DesiredSize.Height ?? 0, Value?.DesiredSize.Height ?? 0);
        // In finite space the row claims the full width so the value can sit at the right edge.
        return new Size(double.IsInfinity(availableSize.Width) ? labelWidth + Gap + valueWidth : availableSize.Width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var (labelWidth, valueWidth) = Split(finalSize.Width);
        Label?.Arrange(new Rect(0, 0, labelWidth, finalSize.Height));
        // The value is right-aligned; the clamp keeps it from starting left of zero when the row
        // is narrower than its width.
        Value?.Arrange(new Rect(Math.Max(0, finalSize.Width - valueWidth), 0, valueWidth, finalSize.Height));
        return finalSize;
    }
}
