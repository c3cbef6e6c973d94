using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace GarteVia.App.Controls;

/// <summary>Window-wide keyboard-cue state: <see cref="KeyboardMode"/> tracks the last keyboard or pointer use, which the shared card style binds to.</summary>
public sealed class FocusCues : INotifyPropertyChanged
{
    /// <summary>
    /// One shared instance, so every binding in the window sees the same flag.
    /// </summary>
    public static FocusCues Current { get; } = new();

    private bool _keyboardMode;
    /// <summary>
    /// Static guard against subscribing the handler twice.
    /// </summary>
    private static bool _started;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>True while keyboard focus should be indicated: the last input was keyboard navigation rather than a pointer press.</summary>
    public bool KeyboardMode
    {
        get => _keyboardMode;
        private set
        {
            // Raises PropertyChanged only on a real change, so repeated keystrokes cause no
            // binding churn.
            if (_keyboardMode != value)
            {
                _keyboardMode = value;
                PropertyChanged?.Invoke(this, new(nameof(KeyboardMode)));
            }
        }
    }

    /// <summary>Subscribes the application-wide input tap; idempotent.</summary>
    public static void Start()
    {
        if (_started) return;
        _started = true;
        // PreNotifyInput sees every input before routing, so the flag changes whichever element
        // has focus.
        InputManager.Current.PreNotifyInput += Current.OnInput;
    }

    /// <summary>Whether a key-down is keyboard navigation: Tab, arrows, Page Up/Down, Home and End, or Space and Return without Ctrl; nothing counts while Alt or Windows is held.</summary>
    public static bool IsKeyboardUse(Key key, ModifierKeys modifiers)
    {
        // Alt and Windows chords are shortcuts, not navigation, and leave the flag as it is.
        if ((modifiers & (ModifierKeys.Alt | ModifierKeys.Windows)) != 0) return false;
        return key switch
        {
            Key.Tab or Key.PageUp or Key.PageDown or Key.End or Key.Home
                or Key.Left or Key.Up or Key.Right or Key.Down => true,
            Key.Return or Key.Space => (modifiers & ModifierKeys.Control) == 0,
            _ => false,
        };
    }

    private void OnInput(object sender, NotifyInputEventArgs e)
    {
        var input = e.StagingItem.Input;
        // Only the preview key-down counts; key-up and repeat routes of the same input are
        // ignored.
        if (input is KeyEventArgs { RoutedEvent: var routedEvent } key && routedEvent == Keyboard.PreviewKeyDownEvent)
        {
            // With Alt involved WPF reports Key.System, so the real key is read from SystemKey.
            var actual = key.Key == Key.System ? key.SystemKey : key.Key;
            if (IsKeyboardUse(actual, Keyboard.Modifiers)) KeyboardMode = true;
        }
        else if ((input is MouseButtonEventArgs && input.RoutedEvent == Mouse.PreviewMouseDownEvent)
            || input is StylusDownEventArgs
            || (input is TouchEventArgs && input.RoutedEvent == UIElement.PreviewTouchDownEvent))
        {
            // Pointer use clears the flag.
            KeyboardMode = false;
        }
    }
}
