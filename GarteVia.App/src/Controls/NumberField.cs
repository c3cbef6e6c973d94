/*
 * Keeps a TextBox's text and an int Value in step: typed text becomes Value only on Commit, which
 * parses it, clamps it to Minimum..Maximum and rewrites the text, while every Value change redraws
 * the text through the property callback. Arrow keys commit pending text and then step Value, and
 * losing focus commits, so text and Value agree once the user leaves.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GarteVia.Presentation;

namespace GarteVia.App.Controls;

// A right-aligned numeric field with safe wheel behavior: the wheel steps only while the control has
// keyboard focus. ↑ / ↓ nudge the value (Shift steps by five), Enter commits, Escape discards.
public sealed class NumberField : TextBox
{
    public NumberField()
    {
        HorizontalContentAlignment = HorizontalAlignment.Right;
        IsUndoEnabled = false;
        // The default Value of 0 raises no change callback, so without this call the box would
        // start empty.
        ShowValue();
    }

    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(int),
        typeof(NumberField), new FrameworkPropertyMetadata(0,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, _) => ((NumberField)d).ShowValue()));

    public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(nameof(Minimum), typeof(int),
        typeof(NumberField), new PropertyMetadata(int.MinValue));

    public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(nameof(Maximum), typeof(int),
        typeof(NumberField), new PropertyMetadata(int.MaxValue));

    public int Value { get => (int)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public int Minimum { get => (int)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
    public int Maximum { get => (int)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }

    private void ShowValue() => Text = Value.ToString(System.Globalization.CultureInfo.CurrentCulture);

    private void Commit()
    {
        // A Unicode minus is mapped to ASCII so pasted negatives parse; text that fails to parse
        // leaves Value unchanged.
        if (int.TryParse(Text.Trim().Replace('−', '-'), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.CurrentCulture, out var parsed))
            Value = Math.Clamp(parsed, Minimum, Maximum);
        // Runs even when Value did not change, because then the callback does not fire: bad text
        // or " 5" is replaced by the current formatted value.
        ShowValue();
    }

    /// <summary>
    /// Example: with Minimum 0, Maximum 10 and Value 9, Shift+Up steps by 5 to 14, which is clamped
    /// to 10; Math.Clamp throws if Minimum exceeds Maximum.
    /// </summary>
    private void Step(int by) => Value = Math.Clamp(Value + by, Minimum, Maximum);

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 5 : 1;
        switch (e.Key)
        {
            // Committing first makes the step start from what was typed rather than from the stale
            // Value.
            case Key.Up: Commit(); Step(step); e.Handled = true; break;
            case Key.Down: Commit(); Step(-step); e.Handled = true; break;
            case Key.Enter: Commit(); SelectAll(); e.Handled = true; break;
            case Key.Escape: ShowValue(); SelectAll(); e.Handled = true; break;
            default: base.OnPreviewKeyDown(e); break;
        }
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        // Only while focused; otherwise the wheel keeps scrolling the page (no trap).
        if (IsKeyboardFocusWithin)
        {
            // One step per wheel event, whatever the Delta size, and Shift is not applied here.
            Step(e.Delta > 0 ? 1 : -1);
            e.Handled = true;
            return;
        }
        base.OnMouseWheel(e);
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        Commit();
        base.OnLostKeyboardFocus(e);
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        SelectAll();
    }
}
