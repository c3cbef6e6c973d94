/*
 * Declares the input presets as static properties, each built once by an object initializer and
 * read by the wider catalog. Registry value presets cover mouse acceleration, keyboard repeat and
 * global timer requests, and a flags-bit preset turns off the accessibility shortcuts. Two USB
 * input presets handle keyboards and mice, and game controllers. The helpers in front of them, the
 * Accessibility root, the NoModernStandby text and UsbSources, are shared by several presets.
 * Static initializers run in textual order, so UsbSources must stay above the USB presets that
 * read it, or they would see null. Tips builds separate advice strings from a SystemInfo snapshot.
 */
using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// The <c>input.*</c> presets. Mouse and keyboard settings and background timer worth
/// understanding; a broad version of each stays out, because what's safe differs by
/// game and by device.
/// </summary>
public static class InputTweaks
{
    // The keys under HKCU\Control Panel\Accessibility (the documented FILTERKEYS,
    // STICKYKEYS and TOGGLEKEYS structures) name their shortcut hotkey bit as 4.
    /// <summary>The Flags bit each "shortcut startup" key uses.</summary>
    public const uint ShortcutActiveBit = 0b100;
    /// <summary>
    /// Root key for the three accessibility presets. Each one appends its own subkey, such as
    /// @"\StickyKeys", before parsing with the 64-bit view. Because it is a const it is baked in at
    /// compile time and is never subject to static initialization order.
    /// </summary>
    private const string Accessibility = @"HKCU\Control Panel\Accessibility";
    /// <summary>
    /// Expression-bodied, so Loc.T runs again on every read rather than once when the type
    /// initializes. The AppliesWhen lambdas of both USB presets read it only when the machine
    /// reports Modern Standby and they return Applicability.No.
    /// </summary>
    private static string NoModernStandby => Loc.T("On Modern Standby PCs Microsoft advises against this: devices that never sleep can drain the battery in standby.");

    /// <summary>The sources the <c>input.usb-*</c> presets share.</summary>
    private static readonly string[] UsbSources =
    [
        "https://learn.microsoft.com/en-us/windows-hardware/drivers/kernel/wmi-and-the-power-management-tab",
        "https://learn.microsoft.com/en-us/windows-hardware/drivers/hid/selective-suspend-for-hid-over-usb-devices",
        "https://learn.microsoft.com/en-us/windows-hardware/drivers/hid/hidclass-hardware-ids-for-top-level-collections",
        "https://learn.microsoft.com/en-us/windows-hardware/drivers/wdf/user-control-of-device-idle-and-wake-behavior",
    ];

    /// <summary>
    /// Turns off the Windows pointer-acceleration curve, so the mouse moves the same
    /// distance whatever the hand speed.
    /// </summary>
    public static DeclarativeTweak MouseAccelerationOff { get; } = new RegistryTweak
    {
        Id = TweakId.Parse("input.mouse-acceleration-off"),
        Source = new TweakSource(Confidence.Documented, "Enhance pointer precision on (MouseSpeed 1, thresholds 6 and 10).", [
            "https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-systemparametersinfow",
            "https://learn.microsoft.com/en-us/windows/win32/dxtecharts/taking-advantage-of-high-dpi-mouse-movement",
        ], "Windows 10 and 11"),
        Category = TweakCategory.InputDelay,
        Tab = TweakTab.HardwarePeripherals,
        WhatCanHappen =
        [
            "The cursor feels different at first: slow moves go further, fast flicks less far.",
            "No change inside games that use raw input.",
        ],
        Name = "Mouse acceleration off",
        ShortDescription = "The cursor moves the same distance however fast you move the mouse.",
        Details = new TweakDetails(
            WhatItChanges: @"HKCU\Control Panel\Mouse › MouseSpeed = ""0"", MouseThreshold1 = ""0"", MouseThreshold2 = ""0"", applied straight away. Pointer speed and curves are untouched.",
            Why: "With acceleration on, fast flicks move the cursor further than slow ones, which makes aim less consistent.",
            HowToUndo: "Switch the tweak off: the previous values come back straight away.",
            SideEffects: [new SideEffect(SideEffectKind.CursorFeel, "The cursor will feel different at first: slow movements travel further, fast flicks less far.")],
            HonestyNote: "Consistent aim on the desktop and in games without raw input (most competitive games already use raw input)."),
        Impact = Impact.Situational,
        Risk = Risk.Safe,
        Flags = TweakFlags.PerUser | TweakFlags.PersonalPreference,
        Keywords = ["mouse", "acceleration", "pointer precision", "EPP"],
        PostActions = [PostAction.RefreshMouse],
        Values =
        [
            RegistryTweak.Str(@"HKCU\Control Panel\Mouse", "MouseSpeed", "0"),
            RegistryTweak.Str(@"HKCU\Control Panel\Mouse", "MouseThreshold1", "0"),
            RegistryTweak.Str(@"HKCU\Control Panel\Mouse", "MouseThreshold2", "0"),
        ],
    };

    /// <summary>Makes held keys repeat as soon, and as fast, as Windows allows.</summary>
    public static DeclarativeTweak KeyboardRepeatFastest { get; } = new RegistryTweak
    {
        Id = TweakId.Parse("input.keyboard-repeat-fastest"),
        Source = new TweakSource(Confidence.Documented, "Repeat delay 1 (about 500 ms), repeat rate 31.", [
            "https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-systemparametersinfow",
        ], "Windows 10 and 11"),
        Category = TweakCategory.InputDelay,
        Tab = TweakTab.HardwarePeripherals,
        WhatCanHappen = ["Held keys repeat sooner and faster when typing; games aren't affected."],
        Name = "Fastest keyboard repeat",
        ShortDescription = "Shortest delay before a held key repeats, and the fastest repeat rate.",
        Details = new TweakDetails(
            WhatItChanges: @"HKCU\Control Panel\Keyboard › KeyboardDelay = ""0"", KeyboardSpeed = ""31"", applied straight away.",
            Why: "Holding a key in menus, chat or text scrolls and repeats sooner.",
            HowToUndo: "Switch the tweak off: the previous values come back straight away.",
            SideEffects: [new SideEffect(SideEffectKind.None, "None known.")],
            HonestyNote: "Faster typing and menu navigation; games read key presses directly."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.CleanerWindows,
        Risk = Risk.Safe,
        Flags = TweakFlags.PerUser | TweakFlags.PersonalPreference,
        Keywords = ["keyboard", "repeat", "delay"],
        PostActions = [PostAction.RefreshKeyboard],
        Values =
        [
            RegistryTweak.Str(@"HKCU\Control Panel\Keyboard", "KeyboardDelay", "0"),
            RegistryTweak.Str(@"HKCU\Control Panel\Keyboard", "KeyboardSpeed", "31"),
        ],
    };

    /// <summary>
    /// Turns off the Sticky Keys, Filter Keys and Toggle Keys keyboard shortcuts. They're
    /// the usual cause of a stray Shift-five-times or an odd hold of Shift or Num Lock
    /// bringing up an accessibility feature in the middle of something, and Microsoft's
    /// own documentation for game developers shows how to turn the shortcuts off while
    /// a game runs. Everything else about each feature is left alone.
    /// </summary>
    public static FixedChangeTweak AccessibilityShortcutsOff { get; } = new()
    {
        Id = TweakId.Parse("input.accessibility-shortcuts-off"),
        Source = new TweakSource(Confidence.Documented, "On (Flags 510, 126 and 62).",
        [
            "https://learn.microsoft.com/en-us/windows/win32/dxtecharts/disabling-shortcut-keys-in-games",
            "https://learn.microsoft.com/en-us/windows/win32/api/winuser/ns-winuser-stickykeys",
            "https://learn.microsoft.com/en-us/windows/win32/api/winuser/ns-winuser-filterkeys",
            "https://learn.microsoft.com/en-us/windows/win32/api/winuser/ns-winuser-togglekeys",
        ], "Windows 10 and 11"),
        Category = TweakCategory.InputDelay,
        Tab = TweakTab.HardwarePeripherals,
        Name = "Accessibility shortcuts off",
        ShortDescription = "Pressing Shift five times or holding Shift or Num Lock no longer brings up Sticky Keys, Filter Keys or Toggle Keys in the middle of a game.",
        CardDescription = "Pressing Shift five times no longer brings up Sticky Keys in the middle of a game.",
        Details = new TweakDetails(
            WhatItChanges: @"Only the keyboard shortcut of each feature: the shortcut bit (0x4) of the Flags text in HKCU\Control Panel\Accessibility\StickyKeys, Keyboard Response (Filter Keys) and ToggleKeys, applied straight away. Every other bit, your own accessibility settings, stays as it is.",
            Why: "Pressing Shift five times in a game, or holding Shift or Num Lock too long, opens a question that pulls you out of the game. Microsoft's own guide for game developers shows how to turn these shortcuts off while a game runs.",
            HowToUndo: "Switch the tweak off: each shortcut goes back to how it was, straight away.",
            SideEffects: [new SideEffect(SideEffectKind.FeaturesStop, "The three shortcuts stop working; the features can still be turned on in Settings › Accessibility › Keyboard.")],
            HonestyNote: "Sticky Keys, Filter Keys and Toggle Keys stay as they are if you use them: only their shortcuts are turned off."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.CleanerWindows,
        Risk = Risk.Safe,
        Flags = TweakFlags.PerUser,
        Added = new DateOnly(2026, 11, 24),
        Keywords = ["Sticky Keys", "Filter Keys", "Toggle Keys", "Shift", "Num Lock", "accessibility", "shortcut"],
        PostActions = [PostAction.RefreshAccessibilityShortcuts],
        WhatCanHappen =
        [
            "Pressing Shift five times no longer brings up Sticky Keys during a game.",
            "To turn these features on, use Settings › Accessibility › Keyboard.",
        ],
        Changes =
        [
            new RegistryFlagsChange(RegistryPath.Parse(Accessibility + @"\StickyKeys", RegistryViewKind.Native64), "Flags", ShortcutActiveBit, 0),
            new RegistryFlagsChange(RegistryPath.Parse(Accessibility + @"\Keyboard Response", RegistryViewKind.Native64), "Flags", ShortcutActiveBit, 0),
            new RegistryFlagsChange(RegistryPath.Parse(Accessibility + @"\ToggleKeys", RegistryViewKind.Native64), "Flags", ShortcutActiveBit, 0),
        ],
    };

    /// <summary>
    /// Makes a program's request for a faster clock apply to the whole PC again. Since
    /// Windows 10 version 2004 such a request only speeds up the program that made it,
    /// so any tool that asks for a very fast timer (Combo's Tweaks included, and a game
    /// that does it on its own) no longer helps the rest of the machine.
    /// </summary>
    public static DeclarativeTweak GlobalTimerRequests { get; } = new RegistryTweak
    {
        Id = TweakId.Parse("input.global-timer-requests"),
        Source = new TweakSource(Confidence.CommunityVerified, "Not set.", [
            "https://learn.microsoft.com/en-us/windows/win32/api/timeapi/nf-timeapi-timebeginperiod",
            "https://github.com/valleyofdoom/PC-Tuning/blob/main/docs/research.md",
        ], "Windows 11"),
        Category = TweakCategory.InputDelay,
        Tab = TweakTab.AdvancedTimer,
        Name = "Global timer requests on",
        ShortDescription = "A timer request from any program (a game, or Combo's Tweaks' timer hold) applies to the whole PC again, like on older Windows.",
        CardDescription = "A timer request from any program (a game, or Combo's Tweaks) applies to the whole PC again, like older Windows.",
        Details = new TweakDetails(
            WhatItChanges: @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\kernel › GlobalTimerResolutionRequests = 1 (DWORD). Windows reads it when it starts.",
            Why: "Since Windows 10 version 2004, a program's timer request only speeds up that program. With this on (Windows 11), the finest request from any program applies everywhere.",
            HowToUndo: "Switch it off and restart: the old value comes back, or the value is deleted if it didn't exist before.",
            SideEffects:
            [
                new SideEffect(SideEffectKind.MorePower, "Slightly higher power use and heat (worse on laptops)."),
                new SideEffect(SideEffectKind.Other, "Any app can then raise the timer resolution for the whole PC."),
                new SideEffect(SideEffectKind.Other, "Gains are small and depend on the game."),
                new SideEffect(SideEffectKind.Restart, "Takes effect after a restart."),
            ],
            HonestyNote: "Most modern games (including Fortnite with NVIDIA Reflex) already set the timer resolution they need. Not officially documented by Microsoft. Measure with the Timer Precision Test before and after."),
        Impact = Impact.Situational,
        Warnings = TweakWarnings.LaptopBattery,
        Risk = Risk.Moderate,
        Restart = RestartKind.Restart,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.Advanced,
        Keywords = ["timer", "timer resolution", "GlobalTimerResolutionRequests", "Sleep"],
        AppliesWhen = s => s.Os.IsWin11
            ? Applicability.Yes
            : Applicability.No(Loc.T("Not available on Windows 10: this setting only exists on Windows 11.")),
        WhatCanHappen = ["Slightly more power use and heat, worse on laptops.", "Any app can then raise the timer resolution for the whole PC.", "Gains are small and depend on the game.", "Needs a restart."],
        Values =
        [
            RegistryTweak.DWord(@"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\kernel", "GlobalTimerResolutionRequests", 1),
        ],
    };

    /// <summary>
    /// Keeps Windows from letting a USB keyboard or mouse doze. Every keyboard and mouse
    /// maker has their own ritual for this, but underneath it's Device Manager's "Allow
    /// the computer to turn off" tick, set straight on the part of the device that
    /// carries the keyboard or mouse.
    /// </summary>
    public static DeclarativeTweak UsbHidPowerSavingOff { get; } = new UsbInputPresetTweak
    {
        Id = TweakId.Parse("input.usb-hid-power-saving-off"),
        For = UsbInputKind.KeyboardMouse,
        DefinitionVersion = 2,
        Source = new TweakSource(Confidence.Documented, "Allowed (ticked) where the driver offers it.", UsbSources, "Windows 10 and 11"),
        Category = TweakCategory.InputDelay,
        Tab = TweakTab.HardwarePeripherals,
        Warnings = TweakWarnings.LaptopBattery,
        Added = new DateOnly(2026, 10, 3),
        WhatCanHappen =
        [
            "Your mouse and keyboard stay awake, using slightly more power.",
            "Plugged into a different port, a device without a serial number comes back with Windows' setting.",
            "If a device stops working, the change is undone by itself after 15 seconds.",
            "Your mouse's polling rate doesn't change: set that in the mouse's own software.",
        ],
        Name = "Keyboard & mouse sleep off",
        ShortDescription = "Stops Windows letting your USB keyboard, mouse or their receivers doze and disconnect.",
        Details = new TweakDetails(
            WhatItChanges: @"For each external USB keyboard and mouse (and their wireless receivers): Device Manager's ""Allow the computer to turn off this device to save power"" → off, on the part of the device that carries the keyboard or mouse. One device at a time; hubs, Bluetooth, touchpads, touch screens, built-in and virtual devices are never changed. The card lists the devices it found.",
            Why: "A device that's allowed to doze can drop out or need a moment to wake. Windows keeps keyboards and mice open, so most never doze anyway.",
            HowToUndo: "Press Undo on the preset (or switch the tweak off): each device's setting goes back to how it was.",
            SideEffects: [new SideEffect(SideEffectKind.Battery, "Slightly more power use, mostly on laptops.")],
            HonestyNote: "Helps if a keyboard, mouse or receiver drops out or is slow to wake. It doesn't change your mouse's polling rate (set that in the mouse's own software)."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.FixesDeviceDropOuts,
        Risk = Risk.Safe,
        LaptopRisk = Risk.Moderate,
        Flags = TweakFlags.NeedsKeepChangesCheck,
        Keywords = ["USB", "HID", "mouse", "keyboard", "receiver", "power saving", "selective suspend", "disconnect"],
        AppliesWhen = s => s.Power.IsModernStandby ? Applicability.No(NoModernStandby) : Applicability.Yes,
        NoChangesReason = "No external USB keyboard or mouse with Windows power saving was found.",
    };

    /// <summary>
    /// Keeps Windows from suspending a USB game controller when no app has it open. Both
    /// the "Allow the computer to turn off this device" tick and
    /// <c>EnhancedPowerManagementEnabled</c> are turned off.
    /// </summary>
    public static DeclarativeTweak UsbControllerPowerOff { get; } = new UsbInputPresetTweak
    {
        Id = TweakId.Parse("input.usb-controller-power-off"),
        For = UsbInputKind.Controller,
        Source = new TweakSource(Confidence.Documented, "Allowed where the driver offers it; EnhancedPowerManagementEnabled = 1 (Windows' input.inf).", [.. UsbSources, "https://thewindowsupdate.com/2018/10/12/help-after-installing-windows-8-1-my-usb-device-doesnt-charge-or-it-disconnects-and-reconnects-frequently/"], "Windows 10 and 11"),
        Category = TweakCategory.InputDelay,
        Tab = TweakTab.HardwarePeripherals,
        Warnings = TweakWarnings.RedoAfterDriverUpdate | TweakWarnings.LaptopBattery,
        Restart = RestartKind.Restart,
        Added = new DateOnly(2026, 10, 3),
        WhatCanHappen =
        [
            "A controller left plugged in stays powered: it keeps charging and its light stays on.",
            "Slightly more power use while it's idle.",
            "No change if Steam or another app already keeps the controller open.",
            "Fully takes effect after you unplug and replug the controller, or restart.",
        ],
        Name = "Controller sleep off",
        ShortDescription = "Stops Windows putting your controller's USB connection to sleep when no game is using it.",
        Details = new TweakDetails(
            WhatItChanges: @"For each external USB game controller: Device Manager's ""Allow the computer to turn off this device to save power"" → off, and HKLM\SYSTEM\CurrentControlSet\Enum\<controller>\Device Parameters › EnhancedPowerManagementEnabled = 0 on the parts of the controller that carry it. Hubs, Bluetooth, built-in and virtual controllers are never changed. The card lists the controllers it found.",
            Why: "Since Windows 8.1, USB game devices are suspended when no app has them open. Some controllers then disconnect, stop charging or need a moment to wake; Microsoft's own fix is this value.",
            HowToUndo: "Press Undo on the preset (or switch the tweak off): each controller's settings go back to how they were. Unplug and replug the controller (or restart) to finish.",
            SideEffects: [new SideEffect(SideEffectKind.Battery, "Slightly more power use while the controller is idle."), new SideEffect(SideEffectKind.Restart, "Unplug and replug the controller, or restart, before it fully takes effect.")],
            HonestyNote: "Stops controllers sleeping and disconnecting. It doesn't change their polling rate or make them faster. Wireless controllers still sleep on their own (set in their own software). A controller driver update can put Windows' setting back."),
        Impact = Impact.Situational,
        Risk = Risk.Safe,
        LaptopRisk = Risk.Moderate,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.NeedsKeepChangesCheck,
        Keywords = ["USB", "controller", "gamepad", "joystick", "XInput", "power saving", "selective suspend", "disconnect"],
        AppliesWhen = s => s.Power.IsModernStandby ? Applicability.No(NoModernStandby) : Applicability.Yes,
        NoChangesReason = "No external USB game controller was found.",
    };

    /// <summary>The tips shown alongside the Input tab: whatever wasn't built into a preset.</summary>
    public static IReadOnlyList<string> Tips(SystemInfo system)
    {
        // Fails fast with ArgumentNullException before any tip is built, because every branch
        // below dereferences system.
        ArgumentNullException.ThrowIfNull(system);

        // The two unconditional tips start the list. Their order is relied on: the polling rate
        // tip sits at index 0 and exclusive fullscreen at index 1, so the later Insert(1, ...)
        // lands the NVIDIA tip between them.
        var tips = new List<string>
        {
            Loc.T("Set your mouse's polling rate (for example 1000 Hz) in the mouse's own software."),
            Loc.T("Use exclusive fullscreen in games where it's offered."),
        };

        // PrimaryRefreshRateHz is nullable. The { } pattern matches only a value that is present
        // and binds it to hz. When the refresh rate is unknown, the else branch adds the same
        // advice without the personal figure.
        if (system.PrimaryRefreshRateHz is { } hz)
        {
            // Worked example: with a 144 Hz primary display the tip ends with "Yours is running at
            // 144 Hz." This tip is always appended, so with no NVIDIA GPU it is the third and last
            // entry.
            tips.Add(Loc.T($"Connect your monitor with DisplayPort (or HDMI 2.1) and use its highest refresh rate. Yours is running at {hz} Hz."));
        }
        else
        {
            // Same advice without the last sentence, so the list has one monitor tip whether or
            // not the rate is known.
            tips.Add(Loc.T("Connect your monitor with DisplayPort (or HDMI 2.1) and use its highest refresh rate."));
        }

        // The Reflex tip is shown only when at least one GPU is both NVIDIA and physical, so an
        // NVIDIA adapter that is not physical does not trigger it. An empty Gpus list makes Any
        // return false, and no tip is added.
        if (system.Gpus.Any(g => g.Vendor == GpuVendor.Nvidia && g.IsPhysical))
        {
            // Worked example: with a physical NVIDIA card the final order is polling rate, Reflex,
            // exclusive fullscreen, then monitor, which makes four tips. Without one, three tips
            // remain in their original order.
            tips.Insert(1, Loc.T("In games that support it, turn NVIDIA Reflex to On + Boost."));
        }

        // Every call builds and returns a new List, so callers never share or mutate one another's
        // tips. Its static type is IReadOnlyList<string>.
        return tips;
    }
}
