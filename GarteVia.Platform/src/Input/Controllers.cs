using System.Runtime.InteropServices;
using GarteVia.Core.Crosshair;

namespace GarteVia.Platform.Input;

/// <summary>The buttons held on any connected XInput (Xbox-style) controller.</summary>
public static partial class Controllers
{
    private const int MaxControllers = 4;
    private const uint Connected = 0;
    /// <summary>XINPUT_GAMEPAD_TRIGGER_THRESHOLD: below this a trigger is resting, not pressed.</summary>
    private const byte TriggerThreshold = 30;

    private struct State
    {
        public uint PacketNumber;
        public ushort Buttons;
        public byte LeftTrigger, RightTrigger;
        public short ThumbLX, ThumbLY, ThumbRX, ThumbRY;
    }

    [LibraryImport("xinput1_4.dll")]
    private static partial uint XInputGetState(uint user, out State state);

    /// <summary>XINPUT_GAMEPAD_* bits, as the buttons they stand for.</summary>
    private static readonly (ushort Bit, PadButtons Button)[] Map =
    [
        (0x0001, PadButtons.DpadUp), (0x0002, PadButtons.DpadDown), (0x0004, PadButtons.DpadLeft), (0x0008, PadButtons.DpadRight),
        (0x0010, PadButtons.Menu), (0x0020, PadButtons.View), (0x0040, PadButtons.LeftStick), (0x0080, PadButtons.RightStick),
        (0x0100, PadButtons.LB), (0x0200, PadButtons.RB),
        (0x1000, PadButtons.A), (0x2000, PadButtons.B), (0x4000, PadButtons.X), (0x8000, PadButtons.Y),
    ];

    /// <summary>Every button held on any controller; the triggers count once past their resting range.</summary>
    public static PadButtons Buttons()
    {
        var held = PadButtons.None;
        foreach (var state in States())
        {
            foreach (var (bit, button) in Map)
                if ((state.Buttons & bit) != 0) held |= button;
            if (state.LeftTrigger > TriggerThreshold) held |= PadButtons.LT;
            if (state.RightTrigger > TriggerThreshold) held |= PadButtons.RT;
        }
        return held;
    }

    public static bool IsLeftTriggerHeld() => States().Any(s => s.LeftTrigger > TriggerThreshold);

    private static List<State> States()
    {
        var states = new List<State>();
        try
        {
            for (uint user = 0; user < MaxControllers; user++)
                if (XInputGetState(user, out var state) == Connected) states.Add(state);
        }
        catch (DllNotFoundException)
        {
            // Without XInput (a stripped-down Windows) there are no controllers to read.
        }
        return states;
    }
}
