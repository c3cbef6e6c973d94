namespace GarteVia.App.Views;

/// <summary>
/// The crosshair page - three columns: tools, the sticky preview, and the properties.
/// </summary>
public partial class CrosshairView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Builds the preview, tiles and controls declared in XAML, so every named control used below
    /// exists from here on.
    /// </summary>
    public CrosshairView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null until the page's view model is set as DataContext, so every handler checks it before
    /// use.
    /// </summary>
    private Presentation.Pages.CrosshairViewModel? Page => DataContext as Presentation.Pages.CrosshairViewModel;

    // Distance past which a press is a drag rather than a click.
    private const double DragStart = 4;

    // Width at which the window is wide enough to put the controls beside the preview rather than below it.
    private const double SideBySide = 800;

    /// <summary>
    /// Set on a left press and only cleared elsewhere; while it is set, MouseLeave keeps the cursor
    /// and pointer readout.
    /// </summary>
    private System.Windows.Point? _pressedAt;
    /// <summary>
    /// The last pointer position seen during a press, so panning moves by the step since the
    /// previous move, not the whole drag.
    /// </summary>
    private System.Windows.Point _lastAt;
    /// <summary>
    /// Only true once the pointer has moved DragStart pixels from the press, so a small wobble
    /// stays a click.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// True only when BeginLayerDrag accepted the picked layer; otherwise a drag pans the view.
    /// </summary>
    private bool _movingLayer;

    // Puts the controls beside the preview when the page is wide enough, and below it otherwise.
    private void DesignerBody_SizeChanged(object? Sender, System.Windows.SizeChangedEventArgs E)
    {
        // At exactly 800 wide the layout is already side by side.
        var Wide = E.NewSize.Width >= SideBySide;

        CanvasColumn.Width = new System.Windows.GridLength(3, System.Windows.GridUnitType.Star);
        GapColumn.Width = new System.Windows.GridLength(Wide ? 16 : 0);
        ControlsColumn.Width = Wide ? new System.Windows.GridLength(2, System.Windows.GridUnitType.Star) : new System.Windows.GridLength(0);
        ControlsColumn.MinWidth = Wide ? 330 : 0;

        // When narrow, the preview spans all three columns and the controls drop to row 1 under
        // it, with a 16 top margin in place of the gap column.
        System.Windows.Controls.Grid.SetColumnSpan(CanvasCard, Wide ? 1 : 3);
        System.Windows.Controls.Grid.SetRow(ControlsCard, Wide ? 0 : 1);
        System.Windows.Controls.Grid.SetColumn(ControlsCard, Wide ? 2 : 0);
        System.Windows.Controls.Grid.SetColumnSpan(ControlsCard, Wide ? 1 : 3);
        ControlsCard.Margin = Wide ? new System.Windows.Thickness() : new System.Windows.Thickness(0, 16, 0, 0);
    }

    // Tile menus. Opens the button's context menu, attached to the button it was opened from.
    private void TileMore_Click(object? Sender, System.Windows.RoutedEventArgs E)
    {
        if(Sender is System.Windows.Controls.Button Button && Button.ContextMenu is System.Windows.Controls.ContextMenu Menu)
        {
            // Set on every open, so one menu shared by several buttons appears beside the button
            // that was clicked.
            Menu.PlacementTarget = Button;
            Menu.IsOpen = true;
        }
    }

    // Picks a layer and starts a drag of it, or starts a drag of the content.
    private void Preview_MouseLeftButtonDown(object? Sender, System.Windows.Input.MouseButtonEventArgs E)
    {
        // Focus comes first, so the keyboard shortcuts work even when the press leads to no pick.
        Preview.Focus(); // so the keyboard works after a click, without the user having to tab to it
        E.Handled = true; // do not let the ScrollViewer scroll through it

        // Without a view model the press is still handled, so the ScrollViewer does nothing with
        // it.
        if(Page is not Presentation.Pages.CrosshairViewModel Vm)
        {
            return;
        }

        // Only a layer you can edit can be picked or dragged; a double-click on one toggles its visibility.
        var Layer = Vm.CanEditLayers && Vm.CanClickLines ? PreviewCanvas.LayerAt(E.GetPosition(PreviewCanvas)) : -1;

        // The first press of a double-click has already captured the mouse and recorded a start;
        // the second only toggles and returns.
        if(E.ClickCount == 2)
        {
            if(Layer >= 0)
            {
                Vm.ToggleLayerVisible(Layer);
            }

            return;
        }

        // Both start equal, so the first pan step is measured from the press.
        _pressedAt = _lastAt = E.GetPosition(Preview);
        _dragging = false;
        _movingLayer = Layer >= 0 && Vm.BeginLayerDrag(Layer);
        // Capture keeps moves coming when the pointer leaves the preview mid-drag.
        Preview.CaptureMouse();
    }

    // Pixels on the card to the point about the crosshair, on the same basis as the picture.
    private System.Windows.Point FromCentre(System.Windows.Point P) => new(
        P.X - Preview.ActualWidth / 2,
        P.Y - Preview.ActualHeight / 2);

    // Drags the design under the mouse; replaces the ScrollViewer behaviour it has to override.
    private void Preview_MouseMove(object? Sender, System.Windows.Input.MouseEventArgs E)
    {
        if(Page is not Presentation.Pages.CrosshairViewModel Vm)
        {
            return;
        }

        // Records the pointer's position as it moves, regardless of any drag below.
        var Position = E.GetPosition(Preview);
        // The offset from the card's centre, with no zoom or pan taken out.
        var P = FromCentre(Position);

        // About the centre of the canvas - which is where the crosshair is.
        var (Cx, Cy) = Core.Crosshair.CrosshairGeometry.Centre(Vm.Design);
        // Adds the centre scaled by zoom, e.g. centre (10, 10) at zoom 4 and offset (5, -3) gives
        // (45, 37).
        Vm.PointerAt(P.X + Cx * Vm.PreviewZoom, P.Y + Cy * Vm.PreviewZoom);

        if(_pressedAt is System.Windows.Point Start && E.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
        {
            if(!_dragging)
            {
                // Either axis reaching 4 pixels starts the drag; diagonal distance is not used.
                if(System.Math.Abs(Position.X - Start.X) >= DragStart || System.Math.Abs(Position.Y - Start.Y) >= DragStart)
                {
                    _dragging = true;
                    Preview.Cursor = System.Windows.Input.Cursors.SizeAll;
                }
            }

            // The offset is in design pixels: 30 screen pixels at zoom 4 rounds to 8 (7.5 rounds
            // to even).
            if(_dragging && _movingLayer)
            {
                // From where the drag began, so the layer moves as far as the pointer has.
                Vm.DragLayer(
                    (int)System.Math.Round((Position.X - Start.X) / Vm.PreviewZoom),
                    (int)System.Math.Round((Position.Y - Start.Y) / Vm.PreviewZoom));
            }
            else if(_dragging)
            {
                Vm.PanBy(Position.X - _lastAt.X, Position.Y - _lastAt.Y);
            }

            _lastAt = Position;
            return;
        }

        // Not dragging: the cursor shows what a click there would take.
        var At = E.GetPosition(PreviewCanvas);

        // In edit mode a layer under the pointer shows a move cursor; otherwise a clickable arm
        // shows a hand; null falls back to the default.
        Preview.Cursor = Vm.CanEditLayers
            ? Vm.CanClickLines && PreviewCanvas.LayerAt(At) >= 0 ? System.Windows.Input.Cursors.SizeAll : null
            : Vm.CanClickLines && PreviewCanvas.ArmAt(At) is not null ? System.Windows.Input.Cursors.Hand : null;
    }

    private void Preview_MouseLeave(object? Sender, System.Windows.Input.MouseEventArgs E)
    {
        // During a press with capture the pointer has not really left, so the cursor and readout
        // are kept.
        if(_pressedAt is null)
        {
            Preview.Cursor = null;

            Page?.PointerAt(null, null); // 'Pointer' and '(centre)' stand down
        }
    }

    private void Preview_MouseWheel(object? Sender, System.Windows.Input.MouseWheelEventArgs E)
    {
        if(Page is Presentation.Pages.CrosshairViewModel Vm)
        {
            // Keeps the point under the cursor still while the preview zooms.
            var P = FromCentre(E.GetPosition(Preview));
            // Only the sign of Delta is used, so a large wheel step zooms by one step, like a
            // small one.
            Vm.ZoomAround(P.X, P.Y, E.Delta > 0);
            E.Handled = true;
        }
    }

    // Tells the page how big the preview is.
    private void Preview_SizeChanged(object? Sender, System.Windows.SizeChangedEventArgs E)
    {
        Page?.SetCanvasSize(E.NewSize.Width, E.NewSize.Height);
    }

    // Keyboard shortcuts - they work once the preview has keyboard focus, which it gets on a click.
    // Plus and minus zoom, 0 resets the view. With a layer selected, Delete removes it, Esc deselects it and
    // the arrows nudge it by one pixel, or five with shift; otherwise the arrows pan the view.
    private void Preview_KeyDown(object? Sender, System.Windows.Input.KeyEventArgs E)
    {
        if(Page is not Presentation.Pages.CrosshairViewModel Vm)
        {
            return;
        }

        // Shift nudges by 5 design pixels, but it has no effect on the 24-pixel pan step.
        var Step = System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift) ? 5 : 1;

        var Nudging = Vm.CanEditLayers && Vm.HasSelectedLayer;
        // A held arrow repeats KeyDown; only the first press opens a change, so a long nudge is
        // one entry until KeyUp.
        var StartsMove = Nudging && !E.IsRepeat && E.Key is System.Windows.Input.Key.Left or System.Windows.Input.Key.Right or System.Windows.Input.Key.Up or System.Windows.Input.Key.Down;

        if(StartsMove)
        {
            // Before one of the moves below, but not for zoom or changing the selection: the changes list
            // is for moving a layer.
            Vm.BeginChange();
        }

        switch(E.Key)
        {
            case System.Windows.Input.Key.Add:
            case System.Windows.Input.Key.OemPlus:
                Vm.ZoomInCommand.Execute(null);
                break;
            case System.Windows.Input.Key.Subtract:
            case System.Windows.Input.Key.OemMinus:
                Vm.ZoomOutCommand.Execute(null);
                break;
            case System.Windows.Input.Key.D0:
            case System.Windows.Input.Key.NumPad0:
                Vm.ResetViewCommand.Execute(null);
                break;

            case System.Windows.Input.Key.Delete:
                // Without a selected editable layer, Delete and Esc are left unhandled so other
                // controls can use them.
                if(!Nudging)
                {
                    return;
                }

                Vm.DeleteLayerCommand.Execute(null);
                break;

            case System.Windows.Input.Key.Escape:
                if(!Nudging)
                {
                    return;
                }

                Vm.SelectLayer(-1);
                break;

            case System.Windows.Input.Key.Left:
                // Pan goes opposite to the arrow, so the content appears to move the way the view
                // looks.
                if(Nudging) { Vm.NudgeLayer(-Step, 0); } else { Vm.PanBy(24, 0); }
                break;

            case System.Windows.Input.Key.Right:
                if(Nudging) { Vm.NudgeLayer(Step, 0); } else { Vm.PanBy(-24, 0); }
                break;

            case System.Windows.Input.Key.Up:
                if(Nudging) { Vm.NudgeLayer(0, -Step); } else { Vm.PanBy(0, 24); }
                break;

            case System.Windows.Input.Key.Down:
                if(Nudging) { Vm.NudgeLayer(0, Step); } else { Vm.PanBy(0, -24); }
                break;

            default:
                return;
        }

        E.Handled = true;
    }

    // The end of a key press: releasing an arrow, or focus leaving the preview, ends the change.
    private void Preview_KeyUp(object? Sender, System.Windows.Input.KeyEventArgs E)
    {
        // Ends the change on any arrow release, even when the key panned rather than nudged.
        if(E.Key is System.Windows.Input.Key.Left or System.Windows.Input.Key.Right or System.Windows.Input.Key.Up or System.Windows.Input.Key.Down)
        {
            Page?.EndChange();
        }
    }

    private void Preview_LostKeyboardFocus(object? Sender, System.Windows.Input.KeyboardFocusChangedEventArgs E)
    {
        Page?.EndChange();
    }

    // The letters box: a change starts when it takes focus and settles when it loses it.
    private void Letters_GotKeyboardFocus(object? Sender, System.Windows.Input.KeyboardFocusChangedEventArgs E)
    {
        Page?.BeginChange();
    }

    private void Letters_LostKeyboardFocus(object? Sender, System.Windows.Input.KeyboardFocusChangedEventArgs E)
    {
        Page?.EndChange();
    }

    private void Letters_TextChanged(object? Sender, System.Windows.Controls.TextChangedEventArgs E)
    {
        // Only typing counts - not the page writing its own value back into the box.
        if(Sender is System.Windows.Controls.TextBox Box && Box.IsKeyboardFocusWithin)
        {
            Page?.TypeLetters(Box.Text);
        }
    }

    // The key-binding editor. While capturing, every key press is handed to the page as a virtual-key code
    // with the modifiers held; the page decides whether it took it.
    private void KeyCapture_PreviewKeyDown(object? Sender, System.Windows.Input.KeyEventArgs E)
    {
        // Outside capture, keys pass through untouched.
        if(Page is not { IsCapturingKey: true } Vm)
        {
            return;
        }

        // A system key (Alt held, or F10) and a key the IME processed report the real key elsewhere.
        var Key = E.Key == System.Windows.Input.Key.ImeProcessed
            ? E.ImeProcessedKey
            : E.Key == System.Windows.Input.Key.System ? E.SystemKey : E.Key;
        var Modifiers = System.Windows.Input.Keyboard.Modifiers;

        // Handled only when the page reports it took the key, so unused keys keep their usual
        // behaviour.
        E.Handled = Vm.CaptureKey(
            (uint)System.Windows.Input.KeyInterop.VirtualKeyFromKey(Key),
            Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control),
            Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Alt),
            Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift),
            Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Windows));
    }

    // A row's key button takes focus when it loads during a capture, if its Tag asks for it.
    private void RowKey_Loaded(object? Sender, System.Windows.RoutedEventArgs E)
    {
        if(Sender is System.Windows.Controls.Button Button
            && Button.Tag is true
            && Page is { IsCapturingKey: true })
        {
            // Deferred to Input priority, so focus moves after loading is done and is not lost to
            // a later layout pass.
            _ = Dispatcher.BeginInvoke(() => Button.Focus(), System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    private void KeyCapture_LostKeyboardFocus(object? Sender, System.Windows.Input.KeyboardFocusChangedEventArgs E)
    {
        // Moving focus away from the capture control cancels it, so capture never stays open
        // unseen.
        if(Page is { IsCapturingKey: true } Vm)
        {
            Vm.CancelKeyCaptureCommand.Execute(null);
        }
    }

    // A slider drag is one change.
    private void Slider_DragStarted(object? Sender, System.Windows.Controls.Primitives.DragStartedEventArgs E)
    {
        // Pairs with DragCompleted so one slider drag is a single change, not one per value step.
        Page?.BeginChange();
    }

    private void Slider_DragCompleted(object? Sender, System.Windows.Controls.Primitives.DragCompletedEventArgs E)
    {
        Page?.EndChange();
    }
}
