using GarteVia.Core.Crosshair;

namespace GarteVia.Presentation.Services;

/// <summary>One monitor's bounds in screen coordinates. <see cref="IsMain"/> marks the main monitor.</summary>
public sealed record CrosshairScreen(string Id, int X, int Y, int Width, int Height, bool IsMain);

/// <summary>A design drawn together with the buttons that go with it.</summary>
public sealed record CrosshairAim(CrosshairDesign Design, CrosshairAimButtons Buttons);

/// <summary>Everything that controls how and when the active design draws, besides the design itself.
/// <see cref="ScreenId"/> is null to draw on every monitor or one of <see cref="CrosshairScreen.Id"/>
/// to keep it on one. The offsets move the design from its placement. <see cref="Aim"/> holds the
/// buttons drawn with it. <see cref="OnlyOverGames"/> limits drawing to games.
/// <see cref="HideFromRecordings"/> keeps it out of screen captures. <see cref="Scale"/> scales the
/// size the design is defined at.</summary>
public sealed record CrosshairShow(CrosshairDesign Design)
{
    /// <summary>
    /// Null means every monitor in Screens(); any other value is expected to match one
    /// CrosshairScreen.Id.
    /// </summary>
    public string? ScreenId { get; init; }
    /// <summary>
    /// Offsets are added to the placement after Scale is applied by the overlay, in screen pixels;
    /// zero keeps the design where it is placed.
    /// </summary>
    public int OffsetX { get; init; }
    public int OffsetY { get; init; }
    /// <summary>
    /// When null the design is drawn without the buttons that CrosshairAim would add.
    /// </summary>
    public CrosshairAim? Aim { get; init; }
    public bool OnlyOverGames { get; init; }
    /// <summary>
    /// Only meaningful where CanLeaveOutOfRecordings is true; otherwise the overlay may ignore it.
    /// </summary>
    public bool HideFromRecordings { get; init; }
    /// <summary>
    /// Defaults to 1 so a show built without Scale draws the design at its defined size; 0 would
    /// collapse it.
    /// </summary>
    public int Scale { get; init; } = 1;
}

/// <summary>A gamepad button combination that runs an action while the pad is watched.</summary>
public sealed record CrosshairPadCombo(PadButtons Buttons, Action Pressed);

/// <summary>Renders the crosshair as a transparent window over the screens. <see cref="Show"/>
/// displays the design and <see cref="Hide"/> removes it.</summary>
public interface ICrosshairOverlay
{
    /// <summary>Number of shortcut slots the overlay registers hotkeys for.</summary>
    public const int ShortcutSlots = 11;

    /// <summary>Every monitor the overlay can draw on.</summary>
    IReadOnlyList<CrosshairScreen> Screens();

    /// <summary>Show the design with the given destination and drawing rules, replacing whatever was
    /// shown before.</summary>
    void Show(CrosshairShow show);

    /// <summary>Remove the crosshair.</summary>
    void Hide();

    /// <summary>Bind a global hotkey that reports each press of <paramref name="keys"/>, replacing the
    /// previous binding. Returns false when the keys cannot be bound.</summary>
    bool RegisterKey(string keys, Action pressed);

    /// <summary>Drop a binding from <see cref="RegisterKey"/>.</summary>
    void UnregisterKey();

    /// <summary>Bind global keys that move the crosshair, reporting each step as -1, 0 or 1 on either
    /// axis. Returns false where nothing can be bound.</summary>
    public bool RegisterNudgeKeys(Action<int, int> moved) => false;

    /// <summary>Drop a binding from <see cref="RegisterNudgeKeys"/>.</summary>
    public void UnregisterNudgeKeys() { }

    /// <summary>Whether <see cref="CrosshairShow.HideFromRecordings"/> is supported.</summary>
    public bool CanLeaveOutOfRecordings => true;

    /// <summary>Bind one of the crosshair's shortcuts to a one-based slot. Same support rules as
    /// <see cref="RegisterKey"/> with the same false return.</summary>
    public bool RegisterShortcutKey(int slot, string keys, Action pressed) => false;

    /// <summary>Drop the bindings from <see cref="RegisterShortcutKey"/>.</summary>
    public void UnregisterShortcutKeys() { }

    /// <summary>Watch the gamepads and run the first matching combination
    /// (<see cref="CrosshairPadCombo"/>).</summary>
    public void WatchPad(IReadOnlyList<CrosshairPadCombo> combos) { }

    /// <summary>Read a gamepad until one of its buttons is pressed and hand that buttons mask to
    /// <paramref name="picked"/>. Hands back no buttons where capturing is not supported;
    /// <see cref="CancelPadCapture"/> drops an unfinished pick.</summary>
    public void CapturePad(Action<PadButtons> picked) => picked(PadButtons.None);

    /// <summary>Drop a capture that has no chance of finishing.</summary>
    public void CancelPadCapture() { }
}
