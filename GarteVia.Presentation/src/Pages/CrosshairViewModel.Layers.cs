using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using GarteVia.Core.Crosshair;
using GarteVia.Core.Localization;
using GarteVia.Presentation.Services;
using GarteVia.Presentation.Upgrade;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// The Crosshair editor. A committed crosshair is either a simple built-in design or a custom one with layers.
/// </summary>
public sealed partial class CrosshairViewModel : PageViewModel, ICrosshairLibrary
{
    // Which of the 0/45/90/135 the selected layer is on.
    private int LayerTurnStep => (SelectedLayer?.Clamped().Rotation ?? 0) % 180;

    private void SetLayerTurn(bool on, int degrees)
    {
        // Only a turn being switched on acts; switching another one off arrives as false and is
        // ignored, so two radio buttons changing don't edit twice.
        if (!on || !LayerCanTurn || LayerTurnStep == degrees)
            return;

        // Keeps which half-turn the layer is on and swaps only the step within it: at 225 (180 +
        // 45), picking 90 gives 180 + 90 = 270.
        EditLayer(l => l with { Rotation = (l.Clamped().Rotation / 180) * 180 + degrees });
    }

    public bool LayerIsText => LayerKind == CrosshairLayerKind.Text;

    // The line of text being typed into the selected letters layer; putting one in (or the cap settling what all fits)
    // renders it straight away. Empty while no letters layer is selected.
    public string LayerText {
        get => SelectedLayer?.Clamped().Text ?? string.Empty;
        set {
            // A line with no letter the font can draw, such as all spaces, is refused rather than
            // leaving an empty text layer.
            if (value is null || !value.Any(c => c != ' ' && CrosshairFont.Has(c)))
            {
                // The binding already holds the refused text, so raising the change makes the box
                // read the kept line back.
                OnPropertyChanged(nameof(LayerText));   // left as it was; the box shows that again
                return;
            }

            var old = LayerText;
            EditLayer(l => l with { Text = value });

            // The layer can settle the line it was given, so the stored text may match the old one
            // even though the box holds something else.
            if (LayerText == old)
                OnPropertyChanged(nameof(LayerText));   // the settled line read the same as before ('a   b' against 'a b'); refresh the box anyway
        }
    }

    // While letters are being typed, the box isn't told that the line changed.
    public void TypeLetters(string typed)
    {
        if (!LayerIsText || typed is null || !typed.Any(c => c != ' ' && CrosshairFont.Has(c)))
            return;

        // Set for the length of the edit only; the finally clears it even if the edit throws, or
        // LayerText would stop being announced for good.
        _typingLetters = true;
        try {
            EditLayer(l => l with { Text = typed });
        }
        finally {
            _typingLetters = false;
        }
    }

    // How many letters the selected layer's size fits on screen.
    public int LayerMaxText => CrosshairLayer.MaxTextFor(SelectedLayer?.Size ?? 1);

    public string LayerTextNote => Loc.T($"Up to {LayerMaxText.ToString(CultureInfo.CurrentCulture)} letters at this size, from these:");

    public static string LayerTextCharacters => "A–Z  0–9  ! ? . , : - + / # % ( ) ' = * < >";

    public bool LayerTextSmall { get => LayerIsText && SelectedLayer?.Clamped().Size == 1; set => SetTextSize(value, 1); }
    public bool LayerTextMedium { get => LayerIsText && SelectedLayer?.Clamped().Size == 2; set => SetTextSize(value, 2); }
    public bool LayerTextLarge { get => LayerIsText && SelectedLayer?.Clamped().Size == 3; set => SetTextSize(value, 3); }

    private void SetTextSize(bool on, int size)
    {
        if (on && LayerIsText && SelectedLayer?.Clamped().Size != size) {
            EditLayer(l => l with { Size = size });
        }
    }

    // Glow on or off, and how far and how bright.
    public bool IsGlowLocked => Lock.IsLocked;

    public bool GlowOn {
        get => Design.GlowLook.Count > 0;
        set {
            if (value == GlowOn)
                return;

            // A locked plan can still turn glow off, only not on; the toggle is told to read back
            // false and the upgrade offer is shown.
            if (value && IsGlowLocked) {
                OnPropertyChanged();      // no change; put the toggle back
                Lock.ShowUpgradeCommand.Execute(null);
                return;
            }

            // The size at the moment of turning off is kept so that turning back on restores it; 4
            // is used when glow was never on before.
            if (!value)
                _glowBeforeOff = Design.GlowLook.Count;

            Edit(d => d with { Glow = value ? (_glowBeforeOff ?? DefaultGlow) : 0 });
        }
    }

    public int GlowSize {
        // While glow is off the slider shows the size it will come back at, not the zero that is
        // stored.
        get => GlowOn ? Design.GlowLook.Count : (_glowBeforeOff ?? DefaultGlow);
        // Glow size never drops below 1 here, since 0 is what marks glow as off.
        set { if (!IsGlowLocked && GlowOn) Edit(d => d with { Glow = Math.Max(1, value) }); }
    }

    public int GlowStrength {
        // The stored strength is clamped for display only; a value set outside 10 to MaxGlowStrength is
        // stored as given.
        get => Math.Clamp(Design.GlowStrength, MinGlowStrength, MaxGlowStrength);
        set { if (!IsGlowLocked && GlowOn) Edit(d => d with { GlowStrength = value }); }
    }

    public bool CanEditGlow => GlowOn && !IsGlowLocked;

    public int MaxGlow => CrosshairDesign.Limits.MaxGlow;
    public int MinGlowStrength => CrosshairDesign.Limits.MinGlowStrength;
    public int MaxGlowStrength => CrosshairDesign.Limits.MaxGlowStrength;

    private void ExtrasChanged()
    {
        foreach (var p in new[] {
            nameof(IsStraight), nameof(IsDiagonal),
            nameof(LayerCanTurn), nameof(LayerTurn0), nameof(LayerTurn45), nameof(LayerTurn90), nameof(LayerTurn135),
            nameof(LayerIsText), nameof(LayerText), nameof(LayerMaxText), nameof(LayerTextNote), nameof(LayerTextSmall), nameof(LayerTextMedium), nameof(LayerTextLarge),
            nameof(IsGlowLocked), nameof(GlowOn), nameof(GlowSize), nameof(GlowStrength), nameof(CanEditGlow) })
        {
            // Skipped while TypeLetters is editing, so the text box being typed into is not
            // rewritten under the caret mid-keystroke.
            if (_typingLetters && p == nameof(LayerText))
                continue;

            OnPropertyChanged(p);
        }
    }

    /// <summary>
    /// Where this machine's own crosshair images live; image layers can't be added when no store is handed in.
    /// </summary>
    public CrosshairImageStore? Images { get; init; }

    /// <summary>
    /// Opens a file dialog for a crosshair image, and saves a finished crosshair layout out as a file for sharing or a backup.
    /// </summary>
    public IFilePicker? Files { get; init; }
    public IFileSaver? Saver { get; init; }
    public IShellActions? Shell { get; init; }
    public IToastService? Toasts { get; init; }

    /// <summary>
    /// Why the last picked image couldn't be used; null when it could.
    /// </summary>
    [ObservableProperty]
    public partial string? ImageError { get; set; }

    /// <summary>
    /// Whether the selected image keeps its proportions as its size changes (otherwise the two sides are sized apart).
    /// </summary>
    [ObservableProperty]
    public partial bool LayerKeepsShape { get; set; }

    /// <summary>
    /// Adds an image as a new layer from its own file: its longer side is capped at <see cref="NewImageSide"/>, the shorter one keeps the shape.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddImage))]
    private async Task AddImageLayerAsync()
    {
        if (!CanAddImage()) return;
        // A picked file that couldn't be used has already set ImageError and comes back null.
        if (await PickImageAsync() is not { } picture) return;

        var (width, height) = NewImageSize(picture.Width, picture.Height);

        // The new layer goes last, so its index is the count before it is added.
        var added = CurrentLayers.Count;

        Edit(d => d.WithLayers([.. d.Clamped().Layers, new() { Kind = CrosshairLayerKind.Image, Image = picture.Id, Length = width, Height = height, Outline = 0 }]));

        SelectLayer(added);
    }

    private bool CanAddImage() => CanEditLayers && Images is not null && Files is not null && CurrentLayers.Count < CrosshairDesign.MaxLayers;

    /// <summary>
    /// Swaps the selected image out for another file without losing where it sits or how it is turned; the new picture's longer side takes the old layer's longer side, keeping its own shape.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanChangeImage))]
    private async Task ChangeImageAsync()
    {
        // The index is taken before the dialog opens; if the selection moved while it was open,
        // the picture is dropped rather than put on another layer.
        int index = SelectedLayerIndex;
        if (!CanChangeImage() || await PickImageAsync() is not { } picture || index != SelectedLayerIndex
            || SelectedLayer is not { } layer)
            return;

        // Scales the new picture so its longer side equals the old layer's longer side: an old
        // 40x20 layer and a 300x600 picture give a ratio of 40/600, so 20x40.
        double ratio = (double)Math.Max(layer.Length, layer.Height) / Math.Max(picture.Width, picture.Height);
        // Each side stays within 1 to 72, so a very thin picture never ends up with a side of
        // nothing.
        int width = Math.Clamp((int)Math.Round(picture.Width * ratio), 1, CrosshairLayer.Limits.MaxImage);
        int height = Math.Clamp((int)Math.Round(picture.Height * ratio), 1, CrosshairLayer.Limits.MaxImage);

        EditLayerAt(index, l => l with { Image = picture.Id, Length = width, Height = height });
    }

    private bool CanChangeImage() => CanEditSelectedLayer() && LayerKind == CrosshairLayerKind.Image && Images is not null && Files is not null;

    /// <summary>
    /// Turns the selected image a quarter of the way round.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanTurnLayer))]
    private void TurnLayer() => EditLayer(l => l with { Rotation = l.Rotation + 90 });

    private bool CanTurnLayer() => CanEditSelectedLayer() && LayerKind == CrosshairLayerKind.Image;

    /// <summary>
    /// How far round the selected layer is turned, in degrees.
    /// </summary>
    public int LayerRotation { get => SelectedLayer?.Rotation ?? 0; set => EditLayer(l => l with { Rotation = value }); }

    /// <summary>
    /// Whether the selected layer comes from a picture rather than being drawn, so the size fields switch to their own names.
    /// </summary>
    public bool LayerHasRotation => LayerKind == CrosshairLayerKind.Image;
    public bool LayerIsImage => LayerKind == CrosshairLayerKind.Image;
    public bool LayerHasOutline => LayerKind != CrosshairLayerKind.Image;
    public bool LayerHasColour => LayerKind != CrosshairLayerKind.Image;

    /// <summary>
    /// Whether the selected layer is an image whose picture can't be found.
    /// </summary>
    public bool LayerImageMissing => SelectedLayer is { Kind: CrosshairLayerKind.Image } s && Images?.Picture(s.Image) is null;

    /// <summary>
    /// The most the selected layer's height can be, which an image takes from the shape of its picture.
    /// </summary>
    public int LayerMaxHeight => SelectedLayer?.MaxHeightForKind ?? 40;
    public static int MaxLayerRotation => 359;

    /// <summary>
    /// Opens a file dialog and reads one in, or says why it was turned away. Null when nothing was picked or the image wasn't usable.
    /// </summary>
    private async Task<CrosshairImageImport?> PickImageAsync()
    {
        ImageError = null;

        // The picker is asked to turn away files over 8 MB (8 x 1024 x 1024 bytes); Files is not
        // null here because CanAddImage and CanChangeImage both check it.
        if (await Files!.PickFileAsync(Loc.T("Choose a PNG image"), Loc.T("PNG images (*.png)") + "|*.png", 8L * 1024 * 1024) is not { } file)
            return null;

        // A file too big is turned away; otherwise the picture is read off the calling thread.
        var picture = file.TooBig || file.Content is null
            ? CrosshairImageImport.Refused(Loc.T("That file is too big for a crosshair image (the most is 8 MB)."))
            : await Task.Run(() => Images!.Import(file.Content));

        // A refused import carries its reason in Error; it is shown and no layer is touched.
        if (picture.Error is not null) {
            ImageError = picture.Error;
            return null;
        }

        return picture;
    }

    /// <summary>
    /// The size an image is drawn at until the size is changed: its longer side is capped at <see cref="NewImageSide"/>, the shorter one keeps the shape.
    /// </summary>
    private static (int Width, int Height) NewImageSize(int width, int height)
    {
        var longest = Math.Max(width, height);
        // Pictures smaller than NewImageSide keep their own size, since the ratio then stays 1.
        var ratio = (double)Math.Min(longest, NewImageSide) / longest;
        // Each side is at least 1, so a 1000x1 strip doesn't round its short side down to 0.
        return (Math.Max(1, (int)Math.Round(width * ratio)), Math.Max(1, (int)Math.Round(height * ratio)));
    }

    /// <summary>
    /// Matches the other side to the one that was just changed, when the point is on and the layer is a picture (the shorter side never falls to nothing).
    /// </summary>
    private CrosshairLayer KeepShape(CrosshairLayer layer, bool widthChanged)
    {
        if (layer.Kind != CrosshairLayerKind.Image || !LayerKeepsShape
            || Images?.SizeOf(layer.Image) is not { } picture)
            return layer;

        const int longest = CrosshairLayer.Limits.MaxImage;
        double ratio = (double)picture.Height / picture.Width;
        // The side being changed leads and the other follows it: with a 100x50 picture (ratio
        // 0.5), a height of 30 gives a width of 60.
        int width = Math.Clamp(widthChanged ? layer.Length : (int)Math.Round(layer.Height / ratio), 1, longest);
        // If the width fits but the matching height would pass 72, the width is cut back so the
        // height fits: ratio 2 with a width of 50 gives a width of 36 and a height of 72.
        if (width * ratio > longest)
            width = Math.Max(1, (int)Math.Floor(longest / ratio));

        return layer with { Length = width, Height = Math.Clamp((int)Math.Round(width * ratio), 1, longest) };
    }

    private void ImagesChanged()
    {
        foreach (var p in new[] { nameof(LayerRotation), nameof(LayerHasRotation), nameof(LayerIsImage), nameof(LayerHasOutline), nameof(LayerHasColour), nameof(LayerImageMissing), nameof(LayerMaxHeight) })
            OnPropertyChanged(p);

        AddImageLayerCommand.NotifyCanExecuteChanged();
        ChangeImageCommand.NotifyCanExecuteChanged();
        TurnLayerCommand.NotifyCanExecuteChanged();
    }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsLayersView))]
    public partial bool IsSimpleView { get; set; }

    public bool IsLayersView { get => !IsSimpleView; set => IsSimpleView = !value; }

    /// <summary>
    /// Whether the layers can be edited; not while the plan lock holds.
    /// </summary>
    public bool CanEditLayers => !Lock.IsLocked;

    /// <summary>
    /// Which layer is the selected one in the editor; a transient, so undo/redo leaves it alone.
    /// </summary>
    [ObservableProperty]
    public partial int SelectedLayerIndex { get; private set; } = -1;

    private IReadOnlyList<CrosshairLayer> CurrentLayers => Design.Clamped().Layers;

    /// <summary>
    /// The selected layer's copy in the committed design, or null when none is selected.
    /// </summary>
    private CrosshairLayer? SelectedLayer =>
        SelectedLayerIndex >= 0 && SelectedLayerIndex < CurrentLayers.Count ? CurrentLayers[SelectedLayerIndex] : null;

    public bool HasSelectedLayer => SelectedLayer is not null;

    /// <summary>
    /// The layers to show in the editor's list, newest on top (the one drawn last over the others).
    /// </summary>
    public IReadOnlyList<CrosshairLayerRow> LayerRows {
        get {
            var layers = CurrentLayers;

            var rows = new List<CrosshairLayerRow>(layers.Count);
            // Built in drawing order and then reversed, so the top row is the layer drawn last;
            // each row keeps its real index i.
            rows.AddRange(layers.Select((l, i) => new CrosshairLayerRow(
                i, LayerName(layers, i), KindIcon(l.Kind), l, i == SelectedLayerIndex, SelectLayer, ToggleLayerVisible))
                .Reverse());
            return rows;
        }
    }

    public string LayerCountText => Loc.T($"{CurrentLayers.Count.ToString(CultureInfo.CurrentCulture)} of {16.ToString(CultureInfo.CurrentCulture)}");

    // A readable name for a listed layer: its kind plus how many of that kind come before it.
    private static string LayerName(IReadOnlyList<CrosshairLayer> layers, int index)
    {
        var layer = layers[index];

        // The four lines the classic design grew out of each go by their own name, not as an "anything else" count.
        if (layer.Role is CrosshairRole.TopLine or CrosshairRole.BottomLine or CrosshairRole.LeftLine or CrosshairRole.RightLine)
            return layer.Role switch {
                CrosshairRole.TopLine => Loc.T("Top line"),
                CrosshairRole.BottomLine => Loc.T("Bottom line"),
                CrosshairRole.LeftLine => Loc.T("Left line"),
                _ => Loc.T("Right line")
            };

        if (layer.Role == CrosshairRole.CentreDot)
            return Loc.T("Centre dot");

        if (layer.Role == CrosshairRole.Circle)
            return Loc.T("Circle");

        // Counts only unnamed layers of the same kind up to and including this one, so the third
        // line listed after two role lines is still "Line 1".
        var ordinal = layers.Take(index + 1).Count(l => l.Role == CrosshairRole.Auto && l.Kind == layer.Kind).ToString(CultureInfo.CurrentCulture);

        return layer.Kind switch {
            CrosshairLayerKind.Line => Loc.T($"Line {ordinal}"),
            CrosshairLayerKind.Dot => Loc.T($"Dot {ordinal}"),
            CrosshairLayerKind.Circle => Loc.T($"Circle {ordinal}"),
            CrosshairLayerKind.Rectangle => Loc.T($"Rectangle {ordinal}"),
            CrosshairLayerKind.Image => Loc.T($"Image {ordinal}"),
            CrosshairLayerKind.Text => Loc.T($"Text {ordinal}"),
            _ => Loc.T($"Chevron {ordinal}"),
        };
    }

    // The glyph each kind of layer is listed by.
    private static string KindIcon(CrosshairLayerKind kind) =>
        kind switch {
            CrosshairLayerKind.Line => "minus",
            CrosshairLayerKind.Dot => "circle-dot",
            CrosshairLayerKind.Circle => "circle",
            CrosshairLayerKind.Rectangle => "square",
            CrosshairLayerKind.Image => "image",
            CrosshairLayerKind.Text => "type",
            _ => "chevron-down",
        };

    /// <summary>Selects a layer in the list, or none for a negative index / one past the end.</summary>
    public void SelectLayer(int index)
    {
        if (!CanEditLayers)
            return;

        // Anything out of range clears the selection instead of clamping to the nearest layer.
        SelectedLayerIndex = index >= 0 && index < CurrentLayers.Count ? index : -1;

        // Picking a layer flips the editor to the layers view so its fields can be seen.
        if (SelectedLayerIndex >= 0)
            IsLayersView = true;
    }

    /// <summary>Shows or hides a layer — a change to commit, like everything else in the editor.</summary>
    public void ToggleLayerVisible(int index)
    {
        if (CanEditLayers && index >= 0 && index < CurrentLayers.Count)
            EditLayerAt(index, l => l with { Visible = !l.Visible });
    }

    /// <summary>Selects a layer and starts dragging it from where it sits; false when it can't be dragged.</summary>
    public bool BeginLayerDrag(int index)
    {
        if (!CanEditLayers || index < 0 || index >= CurrentLayers.Count)
            return false;

        SelectLayer(index);

        var layer = CurrentLayers[index];
        // The drag offsets are measured from the start, not added up step by step, so a drag never
        // drifts however many moves come in.
        _dragFrom = (layer.X, layer.Y);
        // Every move between BeginChange and EndChange is one change, so a whole drag undoes in a
        // single step.
        BeginChange();
        _inDrag = true;
        return true;
    }

    /// <summary>Moves the dragged layer to where the drag started plus the given offset.</summary>
    public void DragLayer(int dx, int dy)
    {
        // Also returns when the drag never began because the layer couldn't be dragged.
        if (!_inDrag || SelectedLayerIndex < 0)
            return;

        int x = _dragFrom.Item1 + dx;
        int y = _dragFrom.Item2 + dy;
        EditLayerAt(SelectedLayerIndex, l => l with { X = x, Y = y });
    }

    public void EndLayerDrag()
    {
        if (!_inDrag)
            return;

        // Cleared before EndChange so a second EndLayerDrag, or one that comes in while the change
        // is closing, can't close the change twice.
        _inDrag = false;
        EndChange();
    }

    /// <summary>Moves the selected layer by the given offset.</summary>
    public void NudgeLayer(int dx, int dy)
    {
        if (CanEditLayers && SelectedLayerIndex >= 0)
            EditLayerAt(SelectedLayerIndex, l => l with { X = l.X + dx, Y = l.Y + dy });
    }
}
