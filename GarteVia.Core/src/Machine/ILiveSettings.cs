namespace GarteVia.Core.Machine;

/// <summary>Changes a running setting so it takes effect now.</summary>
public interface ILiveSettings
{
    /// <summary>
    /// All three values are passed together, so a caller changing one must supply the current
    /// values of the other two.
    /// </summary>
    void SetMouse(int threshold1, int threshold2, int acceleration);
    void SetMouseSpeed(int speed);
    void SetKeyboard(int delay, int speed);
    /// <summary>
    /// The action is a SystemParametersInfo code, so it must be one that takes a boolean.
    /// </summary>
    void SetUiEffect(uint spiSetAction, bool on);
    void SetDragFullWindows(bool on);
    void SetAccessibilityShortcut(AccessibilityShortcut feature, bool active);
    /// <summary>Tells windows and programs a setting changed. WM_SETTINGCHANGE.</summary>
    void BroadcastSettingChange(string area);
    /// <summary>
    /// Used after a change that the shell shows but does not pick up by itself.
    /// </summary>
    void RefreshShell();
    void SetWallpaper(string path);
}
