/*
 * Draws a row of five circles, with the first Value circles in the accent brush and the rest in
 * the off brush. A change to Value re-renders the control and updates its automation name.
 */
using System.Windows;
using System.Windows.Media;
using GarteVia.Core.Localization;

namespace GarteVia.App.Controls;

/// <summary>Five-dot performance readout: accent dots equal to <see cref="Value"/>, the rest outline, always readable.</summary>
public sealed class DotMeter : FrameworkElement
{
    private const double Dot = 8;
    private const double Gap = 5;

    /// <summary>
    /// The number is interpolated before Loc.T runs, so a value of 3 looks up "3 out of 5" as a
    /// whole.
    /// </summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(int), typeof(DotMeter),
        new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender,
            (d, e) => System.Windows.Automation.AutomationProperties.SetName(d, Loc.T($"{e.NewValue} out of 5"))));

    /// <summary>0-5 performance value.</summary>
    public int Value { get => (int)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

    /// <summary>
    /// The size is fixed whatever space is offered: 5 × 13 − 5 gives 60 wide by 8 high.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(5 * (Dot + Gap) - Gap, Dot);

    protected override void OnRender(DrawingContext drawingContext)
    {
        ArgumentNullException.ThrowIfNull(drawingContext);
        var accent = TryFindResource("CtAccentText") as Brush ?? Brushes.MediumPurple;
        var off = TryFindResource("CtImpactOff") as Brush ?? Brushes.DimGray;
        // Centres the dots vertically when the control is arranged taller than 8.
        double top = (ActualHeight - Dot) / 2;
        for (int i = 0; i < 5; i++)
        {
            // Dot i is centred at x = i × 13 + 4, so dot 4 sits at 56, ending exactly at the
            // measured width.
            var point = new Point(i * (Dot + Gap) + Dot / 2, top + Dot / 2);
            // A value of 5 or more fills every dot, and 0 or less fills none.
            drawingContext.DrawEllipse(i < Value ? accent : off, null, point, Dot / 2, Dot / 2);
        }
    }
}
