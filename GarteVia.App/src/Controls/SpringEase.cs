using System.Windows;
using System.Windows.Media.Animation;

namespace GarteVia.App.Controls;

/// <summary>
/// A damped spring: eases out past the target and settles on it. Damping below 1 sets how much it
/// overshoots; Frequency is the swing in radians over the whole animation.
/// </summary>
public sealed class SpringEase : EasingFunctionBase
{
    public static readonly DependencyProperty DampingProperty =
        DependencyProperty.Register(nameof(Damping), typeof(double), typeof(SpringEase), new PropertyMetadata(0.7));

    public static readonly DependencyProperty FrequencyProperty =
        DependencyProperty.Register(nameof(Frequency), typeof(double), typeof(SpringEase), new PropertyMetadata(10.0));

    public double Damping { get => (double)GetValue(DampingProperty); set => SetValue(DampingProperty, value); }
    public double Frequency { get => (double)GetValue(FrequencyProperty); set => SetValue(FrequencyProperty, value); }

    /// <summary>
    /// The spring itself is an ease-out curve, so the ease-in form is its mirror; the default
    /// EaseOut mode then gives the spring.
    /// </summary>
    protected override double EaseInCore(double normalizedTime)
    {
        var t = 1 - normalizedTime;
        var decay = Damping * Frequency;
        var swing = Frequency * Math.Sqrt(1 - Damping * Damping);
        var spring = 1 - Math.Exp(-decay * t) * (Math.Cos(swing * t) + decay / swing * Math.Sin(swing * t));
        return 1 - spring;
    }

    protected override Freezable CreateInstanceCore() => new SpringEase();
}
