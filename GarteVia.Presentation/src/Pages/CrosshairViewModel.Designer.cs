using System.Globalization;
using GarteVia.Core.Crosshair;
using GarteVia.Core.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>The crosshair page: the working design, its preview and the saved designs.</summary>
public sealed partial class CrosshairViewModel : PageViewModel, ICrosshairLibrary
{
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ZoomText), nameof(IsRealSize), nameof(ArmTip), nameof(CanClickLines)), NotifyCanExecuteChangedFor(nameof(ZoomInCommand), nameof(ZoomOutCommand))]
    public partial int PreviewZoom { get; private set; }

    [ObservableProperty]
    public partial double PanX { get; private set; }

    [ObservableProperty]
    public partial double PanY { get; private set; }

    /// <summary>Remember the area behind the layers, so the fit covers the whole of it.</summary>
    public void SetCanvasSize(double width, double height)
    {
        // A zero or negative size, as a layout pass can report before the area is measured, is
        // ignored so the last real size stays in use.
        if (width > 0 && height > 0)
        {
            _canvasWidth = width;
            _canvasHeight = height;
        }
    }

    public string ZoomText => Loc.T($"{PreviewZoom.ToString(CultureInfo.CurrentCulture)}×");

    public bool IsRealSize => PreviewZoom == Scale;

    [RelayCommand(CanExecute = nameof(CanZoomIn))]
    private void ZoomIn()
    {
        if (CanZoomIn()) SetZoom(ZoomSteps.First(z => z > PreviewZoom));
    }

    private bool CanZoomIn() => PreviewZoom < ZoomSteps[^1];

    [RelayCommand(CanExecute = nameof(CanZoomOut))]
    private void ZoomOut()
    {
        if (CanZoomOut()) SetZoom(ZoomSteps.Last(z => z < PreviewZoom));
    }

    private bool CanZoomOut() => PreviewZoom > ZoomSteps[0];

    /// <summary>Zoom about a point, and keep that point under its cursor, clamping the view to its bounds.</summary>
    public void ZoomAround(double x, double y, bool zoomIn)
    {
        // FirstOrDefault and LastOrDefault give 0 when no step lies beyond the current zoom, so 0
        // marks the end of the scale and is never a real zoom step.
        var step = zoomIn ? ZoomSteps.FirstOrDefault(z => z > PreviewZoom) : ZoomSteps.LastOrDefault(z => z < PreviewZoom);
        if (step == 0) return; // already at that end

        // Keeps the point under the cursor fixed: its offset from the pan grows by the same ratio
        // as the zoom. Zooming from 4 to 8 about x = 100 with PanX = 20 gives 100 - 80 * 2 = -60.
        var ratio = (double)step / PreviewZoom;
        var panX = x - (x - PanX) * ratio;
        var panY = y - (y - PanY) * ratio;
        // The zoom is set before the pan so that SetPan clamps the new offset against the view at
        // its new zoom.
        PreviewZoom = step;
        SetPan(panX, panY);
    }

    private void SetZoom(int zoom)
    {
        // The ratio is read before PreviewZoom changes; after the assignment it would always be 1.
        var ratio = (double)zoom / PreviewZoom;
        PreviewZoom = zoom;
        // The pan scales with the zoom, so the part of the crosshair at the center of the view
        // stays there.
        SetPan(PanX * ratio, PanY * ratio);
    }

    [RelayCommand]
    private void RealSize()
    {
        PreviewZoom = Scale;
        SetPan(0, 0);
    }

    [RelayCommand]
    private void FitView()
    {
        // Fit picks the largest step at which the crosshair's longer side fills no more than 60%
        // of the canvas's shorter side, and falls back to the smallest step when none fits.
        var (w, h) = CrosshairGeometry.Size(Design);
        // Until SetCanvasSize gets a positive size, this uses whatever _canvasWidth and
        // _canvasHeight already hold.
        var room = Math.Min(_canvasWidth, _canvasHeight) * 0.6;
        PreviewZoom = ZoomSteps.LastOrDefault(z => Math.Max(w, h) * z <= room, ZoomSteps[0]);
        SetPan(0, 0);
    }

    [RelayCommand]
    private void ResetView()
    {
        PreviewZoom = DefaultZoom;
        SetPan(0, 0);
    }

    /// <summary>Move the view by a drag, staying within its bounds.</summary>
    public void PanBy(double dx, double dy) => SetPan(PanX + dx, PanY + dy);

    private void SetPan(double x, double y)
    {
        // The pan is rounded to whole units so the preview's pixels stay on whole positions, and
        // it is clamped to ±MaxPan on each axis.
        PanX = Math.Round(Math.Clamp(x, -MaxPan, MaxPan));
        PanY = Math.Round(Math.Clamp(y, -MaxPan, MaxPan));
    }

    [ObservableProperty]
    public partial string? PointerText { get; private set; }

    /// <summary>The pixel under the mouse, as its distance from the crosshair's center, or null off the work area.</summary>
    public void PointerAt(double? x, double? y)
    {
        // The offset is divided by the zoom to get crosshair pixels, and Floor rather than a cast
        // makes a point just left of or above the center read -1 instead of 0.
        PointerText = x is not { } px || y is not { } py
            ? null
            : string.Create(CultureInfo.CurrentCulture, $"x {(int)Math.Floor((px - PanX) / PreviewZoom)} · y {(int)Math.Floor((py - PanY) / PreviewZoom)}");
    }

    /// <summary>The background choices shown under the preview.</summary>
    public IReadOnlyList<CrosshairBackdropChoice> Backdrops => _backdrops ??= [.. CrosshairBackdrops.All.Select(b => new CrosshairBackdropChoice(b, Loc.T(b.Name), () => Backdrop.Key == b.Key, PickBackdrop))];

    /// <summary>The background shown under the preview.</summary>
    public CrosshairBackdrop Backdrop => CrosshairBackdrops.Find(Current.PreviewBackdrop);

    /// <summary>Pick one backdrop, and say so to everything reading it.</summary>
    private void PickBackdrop(CrosshairBackdrop backdrop)
    {
        // The choice is stored in the settings rather than a field, so Backdrop reads it back
        // through Current.
        Save(c => c with { PreviewBackdrop = backdrop.Key });
        OnPropertyChanged(nameof(Backdrop)); // the area draws the new backdrop instead

        // Say it to the backdrops themselves: which one is checked has changed.
        foreach (var choice in Backdrops) choice.Refresh();
    }

    /// <summary>The crosshair's size in real pixels, as the game draws it.</summary>
    public string SizeText
    {
        get
        {
            var (w, h) = CrosshairGeometry.Size(Design);
            var scale = Scale;
            var size = Loc.T($"{(w * scale).ToString(CultureInfo.CurrentCulture)} × {(h * scale).ToString(CultureInfo.CurrentCulture)} px");
            return scale == 1 ? size : Loc.T($"{size} at {scale.ToString(CultureInfo.CurrentCulture)}×");
        }
    }

    /// <summary>True at a zoom where a line can be told apart from another line's shadow behind it, and so clicked.</summary>
    public bool CanClickLines => PreviewZoom >= 2;

    /// <summary>What the work area says about the layers now: the one thing it has to tell you.</summary>
    public string ArmTip => CanEditLayers
        ? CanClickLines ? Loc.T("Click a layer to pick it, drag it to move it, double-click to hide it. Drag the background to move the view.") : Loc.T("Zoom in to pick and drag layers.")
        : LinesOn
            ? CanClickLines ? Loc.T("Click a line to hide it or bring it back. Drag to move the view, scroll to zoom.") : Loc.T("Zoom in, then click a line to hide it.")
            : Loc.T("Turn on Lines to shape them.");

    /// <summary>Lines is on.</summary>
    public bool LinesOn
    {
        get => CrosshairSimple.LinesOn(Design);
        set
        {
            // Leaving early when nothing changes keeps _armsBeforeOff as it is, and keeps an empty
            // step out of the undo history.
            if (value == LinesOn) return;

            if (!value)
            {
                // Remember which lines they had, so turning the lines on can put them back: a line hidden on
                // purpose stays hidden.
                _armsBeforeOff = [.. CrosshairGeometry.Arms.Where(Design.Shows)];
            }

            // Only turning the lines on passes the remembered set. Turning them off passes null.
            Edit(d => CrosshairSimple.SetLinesOn(d, value, value ? _armsBeforeOff : null));
        }
    }

    /// <summary>The dot is on.</summary>
    public bool DotOn
    {
        get => CrosshairSimple.DotOn(Design);
        set { if (value != DotOn) Edit(d => CrosshairSimple.SetDotOn(d, value)); }
    }

    /// <summary>The circle is on.</summary>
    public bool CircleOn
    {
        get => CrosshairSimple.CircleOn(Design);
        set { if (value != CircleOn) Edit(d => CrosshairSimple.SetCircleOn(d, value)); }
    }

    /// <summary>The top line is on.</summary>
    public bool TopLine
    {
        get => Design.Shows(CrosshairArm.Top);
        set => SetArm(CrosshairArm.Top, value);
    }

    /// <summary>The right line is on.</summary>
    public bool RightLine
    {
        get => Design.Shows(CrosshairArm.Right);
        set => SetArm(CrosshairArm.Right, value);
    }

    /// <summary>The left line is on.</summary>
    public bool LeftLine
    {
        get => Design.Shows(CrosshairArm.Left);
        set => SetArm(CrosshairArm.Left, value);
    }

    /// <summary>The bottom line is on.</summary>
    public bool BottomLine
    {
        get => Design.Shows(CrosshairArm.Bottom);
        set => SetArm(CrosshairArm.Bottom, value);
    }

    private void SetArm(CrosshairArm arm, bool shown)
    {
        if (Design.Shows(arm) != shown) Edit(d => d.WithArm(arm, shown));
    }

    /// <summary>Show one line, or hide it.</summary>
    public void ToggleArm(CrosshairArm arm)
    {
        // While the lines are off, a click on one changes nothing, so no arm can be switched
        // behind a hidden set.
        if (LinesOn) Edit(d => d.WithArm(arm, !d.Shows(arm)));
    }

    /// <summary>How long each line is, end to end.</summary>
    public int Length
    {
        get => CrosshairSimple.Length(Design);
        set => Edit(d => CrosshairSimple.SetLength(d, value));
    }
    public int Gap
    {
        get => CrosshairSimple.Gap(Design);
        set => Edit(d => CrosshairSimple.SetGap(d, value));
    }
    public int Thickness
    {
        get => CrosshairSimple.Thickness(Design);
        set => Edit(d => CrosshairSimple.SetThickness(d, value));
    }
    public int Outline
    {
        get => CrosshairSimple.Outline(Design);
        set => Edit(d => CrosshairSimple.SetOutline(d, value));
    }
    public int Dot
    {
        get => CrosshairSimple.DotSize(Design);
        set => Edit(d => CrosshairSimple.SetDotSize(d, value));
    }
    public int Circle
    {
        get => CrosshairSimple.CircleSize(Design);
        set => Edit(d => CrosshairSimple.SetCircleSize(d, value));
    }
    public int SeeThrough
    {
        get => Design.SeeThrough;
        set => Edit(d => d with { SeeThrough = value });
    }
    public string ColorText
    {
        get => CrosshairSimple.Color(Design);
        set
        {
            // An unparseable value makes no edit. Raising the change anyway makes the box read
            // back the current colour instead of keeping the bad text.
            if (CrosshairDesign.TryParseColor(value, out var rgb)) Edit(d => CrosshairSimple.SetColor(d, CrosshairDesign.FormatColor(rgb)));
            else OnPropertyChanged();
        }
    }

    public IReadOnlyList<string> Swatches => CrosshairPresets.Swatches;

    /// <summary>
    /// A null swatch becomes an empty string, which then goes through the same parse check as typed
    /// text.
    /// </summary>
    [RelayCommand]
    private void PickColor(string? color) => ColorText = color ?? string.Empty;

    // The readout under each control, taken from the working design: the same value the preview sees.
    public string LengthText => LinesOn ? Px(Length) : Loc.T("Off");
    public string GapText => Px(Gap);
    public string ThicknessText => Px(Thickness);
    public string OutlineText => Outline == 0 ? Loc.T("Off") : Px(Outline);
    public string DotText => DotOn ? Px(Dot) : Loc.T("Off");
    public string CircleText => CircleOn ? Px(Circle) : Loc.T("Off");
    public string SeeThroughText => Loc.T($"{Design.SeeThrough.ToString(CultureInfo.CurrentCulture)} %");

    private static string Px(int n) => Loc.T($"{n.ToString(CultureInfo.CurrentCulture)} px");

    /// <summary>
    /// These are the slider bounds, and only the thickness starts above 0.
    /// </summary>
    public int MaxLength => CrosshairDesign.Limits.MaxLength;
    public int MaxGap => CrosshairDesign.Limits.MaxGap;
    public int MinThickness => CrosshairDesign.Limits.MinThickness;
    public int MaxThickness => CrosshairDesign.Limits.MaxThickness;
    public int MaxOutline => CrosshairDesign.Limits.MaxOutline;
    public int MaxDot => CrosshairDesign.Limits.MaxDot;
    public int MaxCircle => CrosshairDesign.Limits.MaxCircle;
    public int MaxSeeThrough => CrosshairDesign.Limits.MaxSeeThrough;

    /// <summary>Save the design in the editor: as the saved design it is editing, under a name typed or its
    /// own name; a design that is not a saved one of your own is kept as a new saved design.</summary>
    [RelayCommand(CanExecute = nameof(CanSaveDesign))]
    private void SaveDesign()
    {
        // The guard is checked again here, since CanExecute can be stale when the command runs.
        if (!CanSaveDesign()) return;

        var own = EditingOwn;
        if (own is null)
        {
            AddSaved();
            return;
        }

        var typed = _typedName?.Trim();
        // The typed name wins over the saved one only when it holds more than spaces, and it is
        // cleaned before use.
        var start = typed is { Length: > 0 } ? CrosshairShare.CleanName(typed) : own.Name;
        // The design's own id is passed so that it is left out of the name clash check and can
        // keep its current name.
        var name = UniqueName(start, own.Id);
        // A snapshot is taken so the stored settings and the tile hold the same design.
        var design = Design;
        Save(c => c with { Design = design, Selected = own.Id });
        own.Update(name, design);
        RefreshLibraryView();
        _typedName = null;
        // If UniqueName had to change the name, the message says which name clashed.
        DesignerMessage = name == start ? Loc.T("Saved") : Loc.T($"Saved as {name}: you already have a {start}.");
        DesignChanged();
    }

    /// <summary>Keep this crosshair as another saved design, under its own name (or a new one typed).</summary>
    [RelayCommand(CanExecute = nameof(CanSaveAsNewNow))]
    private void SaveAsNew()
    {
        if (CanSaveAsNewNow()) AddSaved();
    }

    /// <summary>True when Save as is allowed: it keeps the crosshair as another saved design, and that's only
    /// meaningful once it's one you've already saved (a new one saves with Save) and it can be saved at all.</summary>
    private bool CanSaveAsNewNow() => CanSaveAsNew && CanSaveDesign();

    /// <summary>Keep the current design as another saved one, under its own name (or a new one typed).</summary>
    private void AddSaved()
    {
        // Once something is added to the library, undoing an earlier delete is no longer offered.
        ForgetUndoDelete();

        var design = Current;
        var number = CrosshairIds.Next(design);
        var id = CrosshairIds.Make(number);
        var typed = _typedName?.Trim();
        // A typed name equal to the design's own name is not taken, so Save as does not reuse the
        // original name. It falls back to a numbered default instead.
        var start = typed is { Length: > 0 } && typed != EditingOwn?.Name ? CrosshairShare.CleanName(typed) : Loc.T($"My crosshair {number}");
        var name = UniqueName(start, null);
        var saved = new SavedCrosshair(id, name, Design);
        // The editor now points at the new copy, so later saves go to it rather than to the design
        // it came from.
        _editingId = id;
        Save(c => c with { Saved = [.. c.Saved, saved], Design = saved.Design, Selected = id });
        Saved.Add(SavedTile(saved));
        // The typed name is cleared so it is not reused by the next save.
        _typedName = null; // the next design has its own name
        DesignerMessage = name == start ? Loc.T($"Saved as {name}") : Loc.T($"Saved as {name}: you already have a {start}.");
        OnPropertyChanged(nameof(HasSaved));
        DesignChanged();
    }

    /// <summary>
    /// A design that shows nothing cannot be saved.
    /// </summary>
    private bool CanSaveDesign() => Design.IsVisible;

    /// <summary>Go back to the saved design, after editing it.</summary>
    [RelayCommand(CanExecute = nameof(CanResetChanges))]
    private void ResetChanges()
    {
        if (!CanResetChanges()) return;

        if (EditingTile is { } tile)
        {
            // Going back to the saved design is itself a step that Undo can reverse.
            Remember(Design);
            // Redo is cleared because a new step ends any redo path.
            _redo.Clear();
            Save(c => c with { Design = tile.Design, Selected = tile.Id });
            DesignerMessage = null; // nothing's pending any more
            DesignChanged();
        }
    }

    /// <summary>True and able to go back to the saved design, after editing it.</summary>
    private bool CanResetChanges() => IsEdited && EditingTile != null;

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo()
    {
        // The drag is closed before the stack is read, so Undo undoes the drag itself.
        EndChange(); // a drag still in progress is its own step, not part of the next
        if (!CanUndo()) return;

        var to = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        // The design being left goes to redo, and the design reached is taken off undo.
        _redo.Add(Design);
        Apply(to);
    }

    private bool CanUndo() => _undo.Count > 0;

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private void Redo()
    {
        EndChange();
        if (!CanRedo()) return;

        var to = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        // Redo goes through Remember, so a redone step is also subject to the MaxHistory limit.
        Remember(Design);
        Apply(to);
    }

    private bool CanRedo() => _redo.Count > 0;

    /// <summary>Keep a step, for Undo to reach, dropping the oldest once there are more than
    /// <see cref="MaxHistory"/>.</summary>
    private void Remember(CrosshairDesign design)
    {
        _undo.Add(design);
        // Only the oldest step is dropped, so the stack never holds more than MaxHistory steps.
        if (_undo.Count > MaxHistory) _undo.RemoveAt(0);
    }

    private void ForgetHistory()
    {
        _undo.Clear();
        _redo.Clear();
    }
}
