using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GarteVia.App.Controls;

/// <summary>
/// The tab strip, with its selection indicator as a component so every window that uses it animates
/// identically — no hand-wired underline per window, nothing to forget or to drop.
///
/// A ListBox plus a moving underline drawn <em>under</em> the tabs (its Margin overhangs the row).
/// Selection changes slide the underline; on a fresh page it lands where it belongs with no sweep in from zero.
/// </summary>
public sealed class TabStrip : ListBox
{
    private FrameworkElement? _underline;
    private FrameworkElement? _items;
    private FrameworkElement? _root;
    private ScrollViewer? _scroll;
    /// <summary>
    /// Reset by OnApplyTemplate so a new template places its underline without sweeping in from
    /// zero.
    /// </summary>
    private bool _placed;     // the first placement lands where it belongs; every later one animates
    private double _lastX = double.NaN, _lastWidth = double.NaN;   // where the underline already is

    public TabStrip()
    {
        SelectionChanged += (_, _) =>
        {
            // The first selection snaps into place, and later ones slide. Bringing the tab into
            // view scrolls a strip that overflows.
            MoveUnderline(_placed);
            (SelectedItem is null ? null : ItemContainerGenerator.ContainerFromItem(SelectedItem) as FrameworkElement)?.BringIntoView();
        };
        // A selection made before the tabs are laid out moves nothing — the underline must still land, on the
        // frame it's shown.
        LayoutUpdated += (_, _) => MoveUnderline(animate: false, onlyIfMoved: true);
        PreviewMouseWheel += (_, e) =>
        {
            // Horizontal scrolling takes the wheel only when the tabs overflow; otherwise the
            // wheel event passes on to the page.
            if (_scroll is not { ScrollableWidth: > 0 } scroll) return;
            scroll.ScrollToHorizontalOffset(scroll.HorizontalOffset - e.Delta);
            e.Handled = true;                       // the mouse pages; the keyboard keeps navigating the tabs
        };
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _underline = GetTemplateChild("PART_Underline") as FrameworkElement;
        _items = GetTemplateChild("PART_Items") as FrameworkElement;
        _root = GetTemplateChild("PART_Root") as FrameworkElement;
        // The geometry changes when the list scrolls, not when selection does — measure it again then.
        _scroll = GetTemplateChild("PART_Scroll") as ScrollViewer;
        if (_scroll is not null)
        {
            _scroll.ScrollChanged += (_, _) => MoveUnderline(animate: false, onlyIfMoved: true);
        }
        _placed = false;
        _lastX = double.NaN;
        _lastWidth = double.NaN;
    }

    private void MoveUnderline(bool animate, bool onlyIfMoved = false)
    {
        // A tab that isn't realised, loaded or measured yet has no position; LayoutUpdated retries
        // once it does.
        if (_underline is null || _items is null || SelectedItem is null ||
            ItemContainerGenerator.ContainerFromItem(SelectedItem) is not FrameworkElement tab ||
            !tab.IsLoaded || tab.ActualWidth <= 0)
            return;
        // Measuring against the items panel would count its centering offset a second time.
        var x = tab.TransformToAncestor(_root ?? _items!).Transform(new Point(0, 0)).X;
        var width = tab.ActualWidth;
        // Called from LayoutUpdated too; an underline that hasn't moved is left alone so the layout settles.
        if (onlyIfMoved && Math.Abs(x - _lastX) < 0.5 && Math.Abs(width - _lastWidth) < 0.5)
            return;
        _lastX = x;
        _lastWidth = width;
        // Slide and widen as one motion — a plain move would only ever stretch it there-and-back.
        var slide = Motion.Translate(_underline!);
        if (animate && Motion.IsEnabled)
        {
            Motion.To(slide, TranslateTransform.XProperty, x, 200);
            Motion.To(_underline!, FrameworkElement.WidthProperty, width, 200);
        }
        else
        {
            // Clearing the animations lets the plain values below take effect, since a held
            // animated value would otherwise override them.
            slide.BeginAnimation(TranslateTransform.XProperty, null);     // a completed slide holds; set the value too
            _underline!.BeginAnimation(FrameworkElement.WidthProperty, null);
            slide.X = x;
            _underline.Width = width;                                      // not a template TargetProperty
        }
        _underline!.Visibility = Visibility.Visible;
        _placed = true;
    }
}
