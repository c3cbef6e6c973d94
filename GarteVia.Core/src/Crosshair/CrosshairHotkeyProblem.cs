namespace GarteVia.Core.Crosshair;

/// <summary>Why a key can't be a crosshair hotkey.</summary>
public enum CrosshairHotkeyProblem
{
    None,
    WindowsKey,
    NotOffered,
    Reserved,
    TypingKey,
}
