namespace GarteVia.App.Controls;

/// <summary>
/// A round trigger with two rings turning inside it and a breathing aura. Pressing it
/// sends a wave outward from the button's own centre.
///
/// A <see cref="System.Windows.Controls.Button"/> styled to a circle.
/// <para>
/// The rings are drawn once, in XAML. Their turning, and the breathing, is done here,
/// through render <see cref="System.Windows.Media.Transform"/>s, and only while the
/// control is visible.
/// </para>
/// <para>
/// Turning motion off stops every ring, the breathing aura and the press wave at once.
/// </para>
/// </summary>
public sealed class BoostOrb : System.Windows.Controls.Button
{
    public static readonly System.Windows.DependencyProperty IsActiveProperty =
        System.Windows.DependencyProperty.Register(
            nameof(IsActive), typeof(bool), typeof(BoostOrb),
            new System.Windows.PropertyMetadata(false, (d, _) => ((BoostOrb)d).Animate()));

    public static readonly System.Windows.DependencyProperty IsWorkingProperty =
        System.Windows.DependencyProperty.Register(
            nameof(IsWorking), typeof(bool), typeof(BoostOrb),
            new System.Windows.PropertyMetadata(false, (d, _) => ((BoostOrb)d).Animate()));

    private System.Windows.Media.RotateTransform? _ring;
    private System.Windows.Media.RotateTransform? _orbit;
    private System.Windows.Media.ScaleTransform? _aura;
    private System.Windows.Media.ScaleTransform? _wave;
    private System.Windows.Shapes.Shape? _waveShape;

    /// <summary>The feature is on. Makes the rings turn faster.</summary>
    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    /// <summary>The orb is busy. Makes it spin fastest.</summary>
    public bool IsWorking
    {
        get => (bool)GetValue(IsWorkingProperty);
        set => SetValue(IsWorkingProperty, value);
    }

    public BoostOrb()
    {
        // Unloaded stops the animations. Loading again restarts them.
        Loaded += (_, _) => Animate();
        Unloaded += (_, _) => Stop();
        IsVisibleChanged += (_, _) => Animate();
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        _ring = Own<System.Windows.Media.RotateTransform>("PART_Ring");
        _orbit = Own<System.Windows.Media.RotateTransform>("PART_Orbit");
        _aura = Own<System.Windows.Media.ScaleTransform>("PART_Aura");
        _waveShape = GetTemplateChild("PART_Wave") as System.Windows.Shapes.Shape;
        // Both fields come from the same element: the shape takes the fade, its new transform
        // takes the growth.
        _wave = Own<System.Windows.Media.ScaleTransform>("PART_Wave");

        Animate();
    }

    /// <inheritdoc/>
    protected override void OnClick()
    {
        // The wave starts before the Click event is raised.
        Wave();
        base.OnClick();
    }

    /// <summary>
    /// Returns null when the part is missing or isn't a UIElement. Otherwise it replaces any
    /// RenderTransform set in XAML. The centred origin makes rotation and scaling pivot on the
    /// element's middle.
    /// </summary>
    private T? Own<T>(string part) where T : System.Windows.Media.Transform, new()
    {
        if (GetTemplateChild(part) is not System.Windows.UIElement element)
        {
            return null;
        }

        var transform = new T();
        element.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
        element.RenderTransform = transform;
        return transform;
    }

    // -- breathing -----------------------------------------------------------

    private void Animate()
    {
        // Animate runs from the property callbacks, Loaded and visibility changes, which can come
        // before the template is applied. It waits until then.
        if (_ring is null || _orbit is null || _aura is null)
        {
            return;
        }

        // Hidden or motion-off stops everything, so a hidden orb never keeps its clock running.
        if (!Motion.IsEnabled || !IsVisible)
        {
            Stop();
            return;
        }

        // Speed marks the mode: slowest when off, faster when on, fastest when working.
        // Ring and orbit go opposite ways.
        double ring;
        double orbit;
        double aura;

        // Values are seconds per full turn (ring, orbit) and per half breath (aura). Working wins
        // over active. Idle breathes in and out in 5.2 s (2 × 2.6).
        if (IsWorking)
        {
            ring = 1.1;
            orbit = 2.6;
            aura = 0.7;
        }
        else if (IsActive)
        {
            ring = 3.2;
            orbit = 9.0;
            aura = 1.6;
        }
        else
        {
            ring = 7.0;
            orbit = 16.0;
            aura = 2.6;
        }

        Spin(_ring, by: 360, seconds: ring);
        Spin(_orbit, by: -360, seconds: orbit);

        var pulse = new System.Windows.Media.Animation.DoubleAnimation(
            0.9,
            1.06,
            System.TimeSpan.FromSeconds(aura))
        {
            AutoReverse = true,
            RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
            EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut },
        };

        // One timeline on both axes keeps the scaling uniform.
        _aura.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, pulse);
        _aura.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, pulse);
    }

    /// <summary>
    /// Angle reads the animated value, so a running spin is picked up mid-turn. The modulo keeps
    /// From within one turn: at 725° the new spin runs 5° to 365°, and a sign change (-30°) runs
    /// -30° to 330°.
    /// </summary>
    private static void Spin(System.Windows.Media.RotateTransform transform, double by, double seconds)
    {
        // Continue from wherever the ring currently sits, so changing speed never jumps.
        double current = transform.Angle % 360;

        var spin = new System.Windows.Media.Animation.DoubleAnimation(
            current,
            current + by,
            System.TimeSpan.FromSeconds(seconds))
        {
            RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
        };

        transform.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, spin);
    }

    /// <summary>
    /// Removing an animation returns each property to its base value, so the rings jump back to
    /// their XAML angle and the aura to its XAML scale.
    /// </summary>
    private void Stop()
    {
        _ring?.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
        _orbit?.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
        _aura?.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, null);
        _aura?.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, null);
    }

    /// <summary>
    /// The press: one ring expanding from the centre and fading away, eased out. The fill
    /// behaviour removes the animation when it ends.
    /// </summary>
    private void Wave()
    {
        if (!Motion.IsEnabled || _wave is null || _waveShape is null)
        {
            return;
        }

        // A fresh BeginAnimation replaces any wave in flight, so rapid presses restart it from
        // scale 1.0 and opacity 0.9.
        var duration = System.TimeSpan.FromMilliseconds(750);
        var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };

        var grow = new System.Windows.Media.Animation.DoubleAnimation(1.0, 1.6, new System.Windows.Duration(duration))
        {
            EasingFunction = ease,
            FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop,
        };

        // With FillBehavior.Stop, scale and opacity return to their base values after 750 ms
        // rather than holding 1.6 and 0.
        _wave.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, grow);
        _wave.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, grow);

        var fade = new System.Windows.Media.Animation.DoubleAnimation(0.9, 0, new System.Windows.Duration(duration))
        {
            EasingFunction = ease,
            FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop,
        };

        _waveShape.BeginAnimation(System.Windows.UIElement.OpacityProperty, fade);
    }
}
