/*
 * Builds the "Visual effects: performance" preset. OwnedBits lists bit positions in
 * UserPreferencesMask, and Mask turns them into a four-byte mask. BestPerformance passes that
 * mask, together with four zero bytes, to a RegistryBitsChange on HKCU\Control Panel\Desktop. It
 * adds string and DWORD writes to other Desktop, Explorer and DWM values, and asks for a
 * visual-effects refresh afterwards. Mask reads only OwnedBits, so changing that list changes the
 * preset too.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;

using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Localization;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// Turns Windows' animations, fades and shadows off.
/// </summary>
public static class VisualEffects
{
    /// <summary>
    /// The <c>UserPreferencesMask</c> bits this tweak owns.
    /// </summary>
    public static readonly IReadOnlyList<int> OwnedBits =
        [1, 2, 3, 9, 10, 11, 12, 13, 18];

    /// <summary>The mask bytes for <see cref="OwnedBits"/>.</summary>
    public static ImmutableArray<byte> Mask
    {
        // Rebuilds the mask from OwnedBits on every read, so each caller gets its own array.
        get
        {
            // Four bytes hold bits 0 to 31. The highest owned bit, 18, falls in byte 2 and byte 3
            // stays zero. A bit of 32 or more would index past the array and throw.
            var mask = new byte[4];
            // Listing a bit twice only ORs the same flag again, so the result does not change.
            foreach (var bit in OwnedBits)
            {
                // Bit n sets bit n % 8 of byte n / 8, counting the lowest byte first. For example,
                // bit 9 gives byte 1 |= 0x02, and bit 18 gives byte 2 |= 0x04. Bits 1–3 make byte
                // 0 = 0x0E and bits 9–13 make byte 1 = 0x3E, so the mask is 0E 3E 04 00.
                mask[bit / 8] |= (byte)(1 << (bit % 8));
            }
            // AsImmutableArray wraps the array it is given without copying it. That is sound only
            // because nothing else keeps a reference to that array, so it can never be changed
            // later.
            return ImmutableCollectionsMarshal.AsImmutableArray(mask.ToArray());
        }
    }

    /// <summary>The preset that turns off every animation Windows allows.</summary>
    public static DeclarativeTweak BestPerformance { get; } = new FixedChangeTweak
    {
        Id = TweakId.Parse("fps.visual-effects-performance"),
        Source = new TweakSource(
            Confidence.Documented,
            "Let Windows choose (every effect on).",
            [
                "https://learn.microsoft.com/en-us/windows-server/remote/remote-desktop-services/remote-desktop-services-vdi-optimize-configuration",
                "https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-systemparametersinfow",
            ], "Windows 10 and 11"),
        Category = TweakCategory.Fps,
        Tab = TweakTab.GeneralCore,
        WhatCanHappen = ["Windows looks plainer: no animations, shadows or smooth fonts in some places."],
        Name = "Visual effects: performance",
        ShortDescription = "Turns off Windows animations, fades and shadows. Text stays smooth and thumbnails stay on.",
        Details = new(
            WhatItChanges: "Menu, list, tooltip and window animations, fades and shadows off (only those bits of HKCU\\Control Panel\\Desktop › UserPreferencesMask); \"Show window contents while dragging\" off; taskbar animations, Peek and list shadows off; Visual Effects set to Custom. Font smoothing and thumbnails are not changed.",
            Why: "Animations add a short delay to every menu and window, and use a little GPU time on the desktop.",
            HowToUndo: "Switch the tweak off: each effect goes back to how it was. Bits you change yourself afterwards are left alone.",
            SideEffects: [new(SideEffectKind.Appearance, "Windows will look plainer.")],
            HonestyNote: "Makes the desktop feel snappier; games themselves don't use these effects."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.CleanerWindows,
        Risk = Risk.Safe,
        Restart = RestartKind.SignOut,
        Flags = TweakFlags.PerUser | TweakFlags.PersonalPreference,
        Keywords = ["visual effects", "animations", "best performance", "shadows"],
        PostActions = [PostAction.RefreshVisualEffects],
        Changes =
        [
            new RegistryBitsChange(RegistryPath.Parse(@"HKCU\Control Panel\Desktop", RegistryViewKind.Native64), "UserPreferencesMask", Mask, ImmutableCollectionsMarshal.AsImmutableArray(new byte[4])),
            RegistryTweak.Str(@"HKCU\Control Panel\Desktop", "DragFullWindows", "0"),
            RegistryTweak.Str(@"HKCU\Control Panel\Desktop\WindowMetrics", "MinAnimate", "0"),
            RegistryTweak.DWord(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects", "VisualFXSetting", 3),
            RegistryTweak.DWord(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "TaskbarAnimations", 0),
            RegistryTweak.DWord(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "ListviewAlphaSelect", 0),
            RegistryTweak.DWord(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "ListviewShadow", 0),
            RegistryTweak.DWord(@"HKCU\Software\Microsoft\Windows\DWM", "EnableAeroPeek", 0),
            RegistryTweak.DWord(@"HKCU\Software\Microsoft\Windows\DWM", "AlwaysHibernateThumbnails", 0),
        ],
    };
}
