/*
 * Follow-up actions after a change; there is no None, so default(PostAction) is RefreshMouse.
 */
namespace GarteVia.Core.Tweaks;

public enum PostAction
{
    RefreshMouse,
    RefreshMouseSpeed,
    RefreshKeyboard,
    BroadcastColorSet,
    RefreshVisualEffects,
    FlushDnsCache,
    RefreshShell,
    RefreshWallpaper,
    RefreshAccessibilityShortcuts,
}
