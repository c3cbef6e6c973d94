using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace GarteVia.App.Controls;

/// <summary>Hover response shared by the large tappable cards and tiles: a small upward motion under the cursor, the ease-out-back settle after it.</summary>
public static class HoverLift
{
    /// <summary>Attach to a card or tile and the hover motion follows, in whatever the element is made of.</summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(HoverLift), new(false, OnIsEnabledChanged));

    /// <summary>
    /// Negative Y moves the element up by 3 device-independent pixels.
    /// </summary>
    private const double Lift = -3;
    private static readonly Duration Speed = new(TimeSpan.FromMilliseconds(380));

    public static bool GetIsEnabled(DependencyObject element) => (bool)element.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject element, bool value) => element.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element) return;
        // Unsubscribing first keeps handlers from piling up when the property is set true more
        // than once.
        element.MouseEnter -= OnEnter;
        element.MouseLeave -= OnLeave;
        if ((bool)e.NewValue)
        {
            element.MouseEnter += OnEnter;
            element.MouseLeave += OnLeave;
        }
        else MoveTo(element, 0);
    }

    private static void OnEnter(object sender, MouseEventArgs e) => MoveTo((UIElement)sender, Lift);
    private static void OnLeave(object sender, MouseEventArgs e) => MoveTo((UIElement)sender, 0);

    // Animates a translate transform the element owns; an element arriving with its own render transform is left where it is.
    private static void MoveTo(UIElement element, double y)
    {
        var transform = element.RenderTransform as TranslateTransform;
        // A missing or frozen transform is replaced by a fresh one, unless the move is to rest or
        // the element already has another non-identity transform.
        if (transform is null || transform.IsFrozen)
        {
            if (y == 0 || (element.RenderTransform is not null && element.RenderTransform != Transform.Identity)) return;
            transform = new();
            element.RenderTransform = transform;
        }
        if (!Motion.IsEnabled)
        {
            // Reduced motion: end still at the rest position, no translation.
            transform.BeginAnimation(TranslateTransform.YProperty, null);
            transform.Y = 0;
            return;
        }
        // With no From value the animation starts from the current position, so an interrupted
        // hover reverses smoothly.
        transform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(y, Speed) { EasingFunction = Motion.Settle });
    }
}
