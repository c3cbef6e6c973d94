/*
 * Provides attached properties and helpers that animate WPF elements' opacity and render
 * transforms, all gated on the shared IsEnabled switch. Every animation goes through To, which
 * either builds an eased timeline or, when motion is off, jumps straight to the final value.
 * Cascade and the visibility-driven entrance effects (PopIn, BounceIn, FadeIn, GrowIn) use
 * settle-back timelines, so they end on the element's base values. The press effect and OffsetX
 * instead hold their end values. Translate and TryScaleShift only take over an element's
 * RenderTransform when it is empty, the identity, or one these helpers installed.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace GarteVia.App.Controls;

public static class Motion {
    /// <summary>
    /// Upper bound on how many cards one Cascade call animates; with the 40 ms stagger, the last of
    /// 14 starts 520 ms in.
    /// </summary>
    private const int CascadeCards = 14;

    internal static bool LowEndMode { get; set; }

    public static bool Suppressed { get; set; }

    public static GarteVia.Presentation.Services.AppAnimations Choice { get; set; }

    /// <summary>
    /// Motion runs only if neither LowEndMode nor Suppressed is set; beyond On and Off, any other
    /// Choice defers to the system's client-area animation setting.
    /// </summary>
    public static bool IsEnabled => !LowEndMode && !Suppressed
        && Choice switch
        {
            GarteVia.Presentation.Services.AppAnimations.On  => true,
            GarteVia.Presentation.Services.AppAnimations.Off => false,
            _ => SystemParameters.ClientAreaAnimation,
        };

    /// <summary>
    /// Frozen so the same easing instances can be shared by every timeline that uses them.
    /// </summary>
    public static readonly IEasingFunction Settle = Spring(damping: 0.7, frequency: 10);
    public static readonly IEasingFunction Bounce = Spring(damping: 0.5, frequency: 12);
    private static readonly IEasingFunction Ease = CreateEase();

    private static CubicEase CreateEase()
    {
        var e = new CubicEase { EasingMode = EasingMode.EaseOut };
        e.Freeze();
        return e;
    }

    private static SpringEase Spring(double damping, double frequency)
    {
        var e = new SpringEase { Damping = damping, Frequency = frequency };
        e.Freeze();
        return e;
    }

    /// <summary>
    /// Animates a double property to `to`. If `delay` is positive but `from` is null, there is
    /// nothing to hold during the wait, so the delay is ignored and the plain animation starts now
    /// from the current value. With settleBack the timeline stops at its end and the property falls
    /// back to its base value, so callers only pass it when the base value already equals `to`.
    /// </summary>
    public static void To(
        IAnimatable target, DependencyProperty property, double to,
        int milliseconds = 180, double? from = null, IEasingFunction? ease = null,
        int delay = 0, bool settleBack = false)
    {
        ArgumentNullException.ThrowIfNull(target);
        // With motion off, any running animation is removed. Settle-back calls are left at their
        // base value, which is the intended end state; other calls get `to` written directly.
        if (!IsEnabled)
        {
            target.BeginAnimation(property, null);
            if (!settleBack) ((DependencyObject)target).SetValue(property, to);
            return;
        }

        AnimationTimeline timeline;
        // Example: delay 120, milliseconds 700, from 0.3. The value sits at 0.3 from 0 to 120 ms,
        // then eases to `to` by 820 ms, so the element never shows its base value during the wait.
        if (delay > 0 && from is double held)
        {
            var d = new DoubleAnimationUsingKeyFrames();
            d.KeyFrames.Add(new DiscreteDoubleKeyFrame(held, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            d.KeyFrames.Add(new DiscreteDoubleKeyFrame(held, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delay))));
            d.KeyFrames.Add(new EasingDoubleKeyFrame(to, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delay + milliseconds)), ease ?? Ease));
            timeline = d;
        }
        else
        {
            // No delay or no start value: a single eased animation from `from`, or from the
            // current value when `from` is null.
            timeline = new DoubleAnimation(to, TimeSpan.FromMilliseconds(milliseconds))
            {
                EasingFunction = ease ?? Ease,
            };
            if (from is double f) ((DoubleAnimation)timeline).From = f;
        }

        // Without settleBack the default HoldEnd keeps the animated value in force over the base
        // value after the animation finishes.
        if (settleBack) timeline.FillBehavior = FillBehavior.Stop;
        target.BeginAnimation(property, timeline);
    }

    /// <summary>
    /// Each change springs the element's translate X to the new value over 420 ms with Bounce;
    /// `default` leaves the start at the current offset.
    /// </summary>
    public static readonly DependencyProperty OffsetXProperty =
        DependencyProperty.RegisterAttached("OffsetX", typeof(double), typeof(Motion),
            new PropertyMetadata(0d, (d, e) =>
            {
                if (d is UIElement el) To(Translate(el), TranslateTransform.XProperty, (double)e.NewValue, 420, default, Bounce);
            }));

    public static double GetOffsetX(DependencyObject element) => (double)element.GetValue(OffsetXProperty);
    public static void SetOffsetX(DependencyObject element, double value) => element.SetValue(OffsetXProperty, value);

    /// <summary>
    /// An unfrozen TranslateTransform already on the element is reused. Anything else, including a
    /// frozen one that could not be animated, is replaced, which discards any other transform the
    /// element had.
    /// </summary>
    public static TranslateTransform Translate(UIElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        if (element.RenderTransform is TranslateTransform ours && !ours.IsFrozen) return ours;
        var fresh = new TranslateTransform();
        element.RenderTransform = fresh;
        return fresh;
    }

    /// <summary>
    /// Marker that Cascade looks for. The walk does not descend into a marked element, so nested
    /// cards are not animated separately.
    /// </summary>
    public static readonly DependencyProperty IsCardProperty =
        DependencyProperty.RegisterAttached("IsCard", typeof(bool), typeof(Motion), new PropertyMetadata(false));

    public static bool GetIsCard(DependencyObject element) => (bool)element.GetValue(IsCardProperty);
    public static void SetIsCard(DependencyObject element, bool value) => element.SetValue(IsCardProperty, value);

    /// <summary>
    /// Needs a completed layout: a zero ActualHeight means nothing is measured yet, so it returns
    /// without animating.
    /// </summary>
    public static void Cascade(FrameworkElement root)
    {
        ArgumentNullException.ThrowIfNull(root);
        if (!IsEnabled || root.ActualHeight <= 0) return;
        var view = new Rect(0, 0, root.ActualWidth, root.ActualHeight);

        var cards = new List<(UIElement Card, Rect Bounds)>();
        Collect(root, root, view, cards);

        // Rows come from bucketing tops by 12 px. For example, tops 96 and 101 give 8 and 8.42,
        // both rounding to 8, so they form one row ordered by Left. Only the first CascadeCards
        // are kept.
        var set = cards
            .OrderBy(c => Math.Round(c.Bounds.Top / 12))
            .ThenBy(c => c.Bounds.Left)
            .Take(CascadeCards)
            .ToList();
        for (int i = 0; i < set.Count; i++)
        {
            var (card, _) = set[i];
            int delay = i * 40;
            // Each card fades from 0 to its base opacity, with a 40 ms stagger per position.
            To(card, UIElement.OpacityProperty, Resting(card), 260, from: 0, delay: delay, settleBack: true);
            var shift = OwnTranslate(card);
            // Cards carrying some other transform skip the 18 px rise and only fade.
            if (shift is not null)
                To(shift, TranslateTransform.YProperty, 0, 640, from: 18, ease: Settle, delay: delay, settleBack: true);
        }
    }

    /// <summary>
    /// Depth-first walk that skips invisible subtrees. It records card bounds in root coordinates
    /// and keeps only cards that overlap the root's visible rectangle and have height.
    /// </summary>
    private static void Collect(DependencyObject node, FrameworkElement root, Rect view, List<(UIElement, Rect)> cards)
    {
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(node); i++)
        {
            if (System.Windows.Media.VisualTreeHelper.GetChild(node, i) is not UIElement el || !el.IsVisible) continue;
            if (GetIsCard(el))
            {
                // Built only for card-marked elements — most of the tree walks past without it.
                var bounds = el.TransformToAncestor(root).TransformBounds(new Rect(el.RenderSize));
                if (bounds.IntersectsWith(view) && bounds.Height > 0) cards.Add((el, bounds));
            }
            else Collect(el, root, view, cards);
        }
    }

    /// <summary>
    /// Returns a translate only when the element has no transform, the shared identity, or an
    /// unfrozen TranslateTransform, so a foreign transform is never overwritten.
    /// </summary>
    private static TranslateTransform? OwnTranslate(UIElement element)
    {
        var t = element.RenderTransform;
        bool ours = t is TranslateTransform && !t.IsFrozen
                 || element.RenderTransform is null
                 || ReferenceEquals(element.RenderTransform, Transform.Identity);
        return ours ? Translate(element) : null;
    }

    public static readonly DependencyProperty PopInProperty =
        DependencyProperty.RegisterAttached("PopIn", typeof(bool), typeof(Motion),
            new PropertyMetadata(false, (d, e) => Watch(d, (bool)e.NewValue, OnPopInVisible)));

    public static bool GetPopIn(DependencyObject element) => (bool)element.GetValue(PopInProperty);
    public static void SetPopIn(DependencyObject element, bool value) => element.SetValue(PopInProperty, value);

    public static readonly DependencyProperty BounceInProperty =
        DependencyProperty.RegisterAttached("BounceIn", typeof(bool), typeof(Motion),
            new PropertyMetadata(false, (d, e) => Watch(d, (bool)e.NewValue, OnBounceInVisible)));

    public static bool GetBounceIn(DependencyObject element) => (bool)element.GetValue(BounceInProperty);
    public static void SetBounceIn(DependencyObject element, bool value) => element.SetValue(BounceInProperty, value);

    public static readonly DependencyProperty FadeInProperty =
        DependencyProperty.RegisterAttached("FadeIn", typeof(bool), typeof(Motion),
            new PropertyMetadata(false, (d, e) => Watch(d, (bool)e.NewValue, OnFadeInVisible)));

    public static bool GetFadeIn(DependencyObject element) => (bool)element.GetValue(FadeInProperty);
    public static void SetFadeIn(DependencyObject element, bool value) => element.SetValue(FadeInProperty, value);

    public static readonly DependencyProperty GrowInProperty =
        DependencyProperty.RegisterAttached("GrowIn", typeof(bool), typeof(Motion),
            new PropertyMetadata(false, (d, e) => Watch(d, (bool)e.NewValue, OnGrowInVisible)));

    public static bool GetGrowIn(DependencyObject element) => (bool)element.GetValue(GrowInProperty);
    public static void SetGrowIn(DependencyObject element, bool value) => element.SetValue(GrowInProperty, value);

    /// <summary>
    /// Subscribes the shared handler when the flag is set and only unsubscribes when it is cleared.
    /// Each entrance then replays every time the element becomes visible.
    /// </summary>
    private static void Watch(DependencyObject d, bool on, DependencyPropertyChangedEventHandler handler)
    {
        if (d is not UIElement element) return;
        element.IsVisibleChanged -= handler; // one handler per element
        if (on) element.IsVisibleChanged += handler;
    }

    /// <summary>
    /// Fades in while growing from 94% scale and rising 14 px over 560 ms with Settle.
    /// </summary>
    private static void OnPopInVisible(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is not true || sender is not UIElement el) return;
        if (!TryScaleShift(el, out var scale, out var shift)) return;
        To(el, UIElement.OpacityProperty, Resting(el), 200, from: 0, settleBack: true);
        To(scale, ScaleTransform.ScaleXProperty, 1, 560, from: 0.94, ease: Settle, settleBack: true);
        To(scale, ScaleTransform.ScaleYProperty, 1, 560, from: 0.94, ease: Settle, settleBack: true);
        To(shift, TranslateTransform.YProperty, 0, 560, from: 14, ease: Settle, settleBack: true);
    }

    /// <summary>
    /// Holds the element invisible at 30% scale for 120 ms, then fades in over 160 ms while Bounce
    /// scales it to full size over 700 ms.
    /// </summary>
    private static void OnBounceInVisible(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is not true || sender is not UIElement el) return;
        if (!TryScaleShift(el, out var scale, out _)) return;
        To(el, UIElement.OpacityProperty, Resting(el), 160, from: 0, delay: 120, settleBack: true);
        To(scale, ScaleTransform.ScaleXProperty, 1, 700, from: 0.3, ease: Bounce, delay: 120, settleBack: true);
        To(scale, ScaleTransform.ScaleYProperty, 1, 700, from: 0.3, ease: Bounce, delay: 120, settleBack: true);
    }

    private static void OnFadeInVisible(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is not true || sender is not UIElement el) return;
        To(el, UIElement.OpacityProperty, Resting(el), 200, from: 0, settleBack: true);
    }

    /// <summary>
    /// Scales only vertically from zero. It grows around the centre when TryScaleShift installed
    /// the group, or around whatever origin an existing group already had.
    /// </summary>
    private static void OnGrowInVisible(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is not true || sender is not UIElement el) return;
        if (!TryScaleShift(el, out var scale, out _)) return;
        To(scale, ScaleTransform.ScaleYProperty, 1, 520, from: 0, ease: Bounce, settleBack: true);
    }

    /// <summary>
    /// Reuses an unfrozen group of exactly [ScaleTransform, TranslateTransform], so press and
    /// entrance effects share one pair. Otherwise it installs a centred group, but only when no
    /// other transform is present. It returns false for foreign transforms; the fresh out values
    /// are then unattached and unused.
    /// </summary>
    private static bool TryScaleShift(UIElement element, out ScaleTransform scale, out TranslateTransform shift)
    {
        if (element.RenderTransform is TransformGroup { IsFrozen: false } group
            && group.Children is { Count: 2 } kids
            && kids[0] is ScaleTransform s && kids[1] is TranslateTransform z)
        {
            scale = s; shift = z;
            return true;
        }

        scale = new ScaleTransform(); shift = new TranslateTransform();
        if (element.RenderTransform is not null && !ReferenceEquals(element.RenderTransform, Transform.Identity)) return false;
        element.RenderTransformOrigin = new Point(0.5, 0.5);
        element.RenderTransform = new TransformGroup { Children = { scale, shift } };
        return true;
    }

    /// <summary>
    /// Base opacity ignoring animations, so a fade restarted mid-animation still targets the real
    /// resting value rather than a partial one.
    /// </summary>
    private static double Resting(UIElement element) => (double)element.GetAnimationBaseValue(UIElement.OpacityProperty);

    public static readonly DependencyProperty PressProperty =
        DependencyProperty.RegisterAttached("Press", typeof(bool), typeof(Motion),
            new PropertyMetadata(false, OnPressChanged));

    public static bool GetPress(DependencyObject element) => (bool)element.GetValue(PressProperty);
    public static void SetPress(DependencyObject element, bool value) => element.SetValue(PressProperty, value);

    /// <summary>
    /// Only buttons are handled. Handlers are always removed first so repeated true assignments
    /// don't stack, then re-added when the flag is true.
    /// </summary>
    private static void OnPressChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ButtonBase b) return;
        b.PreviewMouseLeftButtonDown -= OnPressDown;
        b.PreviewMouseLeftButtonUp -= OnPressUp;
        b.MouseLeave -= OnPressUp;
        b.LostMouseCapture -= OnPressUp;
        if ((bool)e.NewValue)
        {
            b.PreviewMouseLeftButtonDown += OnPressDown;
            b.PreviewMouseLeftButtonUp += OnPressUp;
            b.MouseLeave += OnPressUp;
            b.LostMouseCapture += OnPressUp;
        }
    }

    /// <summary>
    /// Shrinks to 96% over 90 ms and holds there until release. It uses the preview event so it
    /// runs before the button handles the press.
    /// </summary>
    private static void OnPressDown(object sender, MouseButtonEventArgs e)
    {
        if (!IsEnabled || sender is not ButtonBase b || !b.IsEnabled) return;
        if (!TryScaleShift(b, out var scale, out _)) return;
        To(scale, ScaleTransform.ScaleXProperty, 0.96, 90);
        To(scale, ScaleTransform.ScaleYProperty, 0.96, 90);
    }

    /// <summary>
    /// Release, leave and lost capture all route here. It acts only while the scale is below 1,
    /// i.e. after a press, springing back over 460 ms. When motion is off, To sets 1 directly, so a
    /// button pressed before motion was turned off still recovers.
    /// </summary>
    private static void OnPressUp(object sender, EventArgs e)
    {
        if (sender is not UIElement { RenderTransform: TransformGroup { Children: { Count: >= 1 } kids } }
            || kids[0] is not ScaleTransform scale || scale.ScaleX >= 1) return;
        To(scale, ScaleTransform.ScaleXProperty, 1, 460, ease: Bounce);
        To(scale, ScaleTransform.ScaleYProperty, 1, 460, ease: Bounce);
    }

    /// <summary>
    /// Rises from the current opacity to 1 by 140 ms, holds until 420 ms, and fades to 0 by 1300
    /// ms. It then stops and reverts to the element's base opacity.
    /// </summary>
    public static void Glow(UIElement glow)
    {
        ArgumentNullException.ThrowIfNull(glow);
        if (!IsEnabled) return;
        var kf = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
        kf.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(140)), Ease));
        kf.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(420))));
        kf.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1300)), Ease));
        glow.BeginAnimation(UIElement.OpacityProperty, kf);
    }
}
