/*
 * Builds the catalog entry for the Fortnite settings tweak. The object's init-only properties
 * supply the id, source, texts, side effects and flags, while FortniteSettingsTweak decides which
 * ini keys get written. The entry is created once, and every read returns that same instance.
 */
using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Games;

/// <summary>Tweaks for the games' own settings files.</summary>
public static class GameTweaks
{
    /// <summary>
    /// PerUser matches Describe, which reads only the interactive user's own GameUserSettings.ini.
    /// ExcludeFromProfiles keeps this tweak out of profiles. DoesntHelpIn lists every game title
    /// except Fortnite. NoChangesReason is the text for the cases where Describe finds no file to
    /// read or sees one of Fortnite's process names running; in both cases Describe returns an
    /// empty change list.
    /// </summary>
    public static FortniteSettingsTweak FortniteSettings { get; } = new()
    {
        Id = TweakId.Parse("game.fortnite-settings"),
        Source = new TweakSource(
            Confidence.CommunityVerified,
            WindowsDefault: "Whatever Fortnite last saved.",
            Urls:
            [
                "https://dev.epicgames.com/documentation/en-us/unreal-engine/API/Runtime/Engine/GameFramework/UGameUserSettings",
                "https://dev.epicgames.com/documentation/en-us/unreal-engine/scalability-reference-for-unreal-engine",
            ],
            AppliesTo: "Windows 10 and 11"),
        Category = TweakCategory.Games,
        WhatCanHappen = ["Lower settings make the game look plainer.", "Fortnite may load your cloud-saved settings and replace these."],
        Name = "Fortnite settings",
        ShortDescription = "Frame cap, V-Sync, window mode, rendering mode and quality, saved into Fortnite's own settings file.",
        Details = new TweakDetails(
            WhatItChanges: "Only the keys you choose in Fortnite's GameUserSettings.ini (in your AppData). Everything else in the file is left exactly as it was.",
            Why: "A sensible frame cap and Performance mode give steadier frame times on most PCs.",
            HowToUndo: "Press Restore original on the Game Settings page: each key goes back to what it was. Settings you change in the game later are kept.",
            SideEffects:
            [
                new SideEffect(SideEffectKind.Appearance, "Lower quality settings make the game look plainer."),
                new SideEffect(SideEffectKind.Other, "Fortnite may load your cloud-saved settings at its next launch and replace these."),
            ],
            HonestyNote: "The recommended frame cap is a starting point, not a promise. Close Fortnite before saving or restoring."),
        Impact = Impact.Situational,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.PerUser,
        Keywords = ["Fortnite", "FPS cap", "frame rate", "V-Sync", "performance mode", "game settings"],
        DoesntHelpIn = GameTitles.AllBut(GameTitles.Fortnite),
        NoChangesReason = "Fortnite's settings file wasn't found, or Fortnite is running. Launch Fortnite once, close it, then try again.",
    };
}
