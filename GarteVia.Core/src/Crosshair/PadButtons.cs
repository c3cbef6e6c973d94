/*
 * Controller buttons as bit flags, one bit each from A at bit 0 to RightStick at bit 15, so any
 * combination fits in sixteen bits.
 */
namespace GarteVia.Core.Crosshair;

/// <summary>Game controller buttons, as a set.</summary>
[Flags]
public enum PadButtons
{
    None = 0,
    A = 1 << 0,
    B = 1 << 1,
    X = 1 << 2,
    Y = 1 << 3,
    LB = 1 << 4,
    RB = 1 << 5,
    LT = 1 << 6,
    RT = 1 << 7,
    View = 1 << 8,
    Menu = 1 << 9,
    DpadUp = 1 << 10,
    DpadDown = 1 << 11,
    DpadLeft = 1 << 12,
    DpadRight = 1 << 13,
    LeftStick = 1 << 14,
    RightStick = 1 << 15,
}
