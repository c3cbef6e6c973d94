/*
 * Picks a column count from the width, gives each column the same width with Spacing between
 * columns and rows, and sizes each row to its tallest child. Both passes skip collapsed children
 * and derive columns from their width, so a child's index puts it in the same row in measure and
 * arrange.
 */
using System.Windows;
using System.Windows.Controls;

namespace GarteVia.App.Controls;

// Lays visible children out in equal-width columns, the column count derived from its own available width.
public sealed class ResponsiveGrid : Panel
{
    public static readonly DependencyProperty MinItemWidthProperty = DependencyProperty.Register(nameof(MinItemWidth),
        typeof(double), typeof(ResponsiveGrid), new FrameworkPropertyMetadata(280.0,
            FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly DependencyProperty MaxColumnsProperty = DependencyProperty.Register(nameof(MaxColumns),
        typeof(int), typeof(ResponsiveGrid), new FrameworkPropertyMetadata(3,
            FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly DependencyProperty SpacingProperty = DependencyProperty.Register(nameof(Spacing),
        typeof(double), typeof(ResponsiveGrid), new FrameworkPropertyMetadata(10.0,
            FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double MinItemWidth { get => (double)GetValue(MinItemWidthProperty); set => SetValue(MinItemWidthProperty, value); }
    public int MaxColumns { get => (int)GetValue(MaxColumnsProperty); set => SetValue(MaxColumnsProperty, value); }
    public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }
    /// <summary>
    /// Counts the MinItemWidth slots that fit when all but the last need a Spacing after them:
    /// width 900, spacing 10 and min 280 give 910 / 290 = 3.1, so 3 columns, never fewer than 1 nor
    /// more than MaxColumns.
    /// </summary>
    private int Columns(double width) => double.IsInfinity(width)
        ? MaxColumns
        : Math.Clamp((int)((width + Spacing) / (MinItemWidth + Spacing)), 1, Math.Max(1, MaxColumns));
    /// <summary>
    /// Width 900 over 3 columns gives (900 - 20) / 3 ≈ 293.3 each; very narrow widths give 0 rather
    /// than a negative size.
    /// </summary>
    private double ItemWidth(double width, int columns) => Math.Max(0, (width - Spacing * (columns - 1)) / columns);

    protected override Size MeasureOverride(Size availableSize)
    {
        // With unbounded width, use the width that fits the maximum number of columns.
        var width = double.IsInfinity(availableSize.Width)
            ? MinItemWidth * MaxColumns + Spacing * (MaxColumns - 1)
            : availableSize.Width;
        var columns = Columns(width);
        var itemWidth = ItemWidth(width, columns);
        double height = 0, row = 0;
        var children = InternalChildren.Cast<UIElement>().Where(c => c.Visibility != Visibility.Collapsed).ToList();
        for (var index = 0; index < children.Count; index++)
        {
            // Infinite height lets each child report its natural height at the fixed column width.
            children[index].Measure(new Size(itemWidth, double.PositiveInfinity));
            row = Math.Max(row, children[index].DesiredSize.Height);
            // A row closes at its last column or at the last child: five children in three columns
            // close rows at indices 2 and 4, and Spacing is added only between rows.
            if (index % columns == columns - 1 || index == children.Count - 1)
            {
                height += row + (index == children.Count - 1 ? 0 : Spacing);
                row = 0;
            }
        }
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var columns = Columns(finalSize.Width);
        var itemWidth = ItemWidth(finalSize.Width, columns);
        var children = InternalChildren.Cast<UIElement>().Where(c => c.Visibility != Visibility.Collapsed).ToList();
        double y = 0;
        for (var start = 0; start < children.Count; start += columns)
        {
            var row = children.Skip(start).Take(columns).ToList();
            // Row height is the tallest DesiredSize from measure, and each child in the row gets a
            // slot of that height.
            var height = row.Max(c => c.DesiredSize.Height);
            for (var column = 0; column < row.Count; column++)
                row[column].Arrange(new Rect(column * (itemWidth + Spacing), y, itemWidth, height));
            y += height + Spacing;
        }
        return finalSize;
    }
}
