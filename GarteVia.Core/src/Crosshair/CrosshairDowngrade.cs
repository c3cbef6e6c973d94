using System;
using System.Collections.Generic;
using System.Linq;

namespace GarteVia.Core.Crosshair;

/// <summary>
/// Brings a crosshair set written by an older build back together with the backup this build
/// kept. Designs the older build could not represent are restored from the backup when they
/// still look the same there.
/// </summary>
public static class CrosshairDowngrade
{
    public const int CurrentFormat = 3;
    public const int Format170 = 2;

    public const string Gone = "";

    /// <summary>
    /// The set to go on with after an older build rewrote the file. <paramref name="older"/> is
    /// what that build left, <paramref name="backup"/> is what this build wrote before it.
    /// Crosshairs saved only by the older build are dropped from favourites, recent items, folders
    /// and game profiles of the backup.
    /// </summary>
    public static CrosshairSettings Merge(CrosshairSettings older, CrosshairSettings backup)
    {
        ArgumentNullException.ThrowIfNull(older);
        ArgumentNullException.ThrowIfNull(backup);
        var kept = new Dictionary<string, SavedCrosshair>(StringComparer.Ordinal);
        // Duplicate ids in the backup keep only the first entry, since TryAdd ignores later ones
        // instead of throwing.
        foreach (var saved in backup.Saved) kept.TryAdd(saved.Id, saved);

        // An id counts as made by the older build when the older file has it and the backup does
        // not.
        var madeIn170 = older.Saved.Select(s => s.Id).Where(id => !kept.ContainsKey(id)).ToHashSet(StringComparer.Ordinal);
        bool MadeIn170(string? id) => id is not null && madeIn170.Contains(id);
        // The crosshair being edited is kept only when the selection is unchanged, the current
        // design looks the same in the older format, and the edited crosshair is not one made by
        // the older build.
        bool selection = older.Selected == backup.Selected
                         && SameIn170(older.Design, backup.Design)
                         && !MadeIn170(backup.Editing);

        // Saved crosshairs and the current design come from the older file, so edits made there
        // survive; library layout and display settings come from the backup.
        var merged = older with
        {
            Design = Restore(older.Design, backup.Design),
            Saved = [.. older.Saved.Select(s => kept.TryGetValue(s.Id, out var was) ? s with { Design = Restore(s.Design, was.Design) } : s)],
            Favourites = [.. backup.Favourites.Where(id => !MadeIn170(id))],
            Recent = [.. backup.Recent.Where(id => !MadeIn170(id))],
            Folders = [.. backup.Folders.Select(f => f.Items.Any(MadeIn170)
                ? f with { Items = [.. f.Items.Where(id => !MadeIn170(id))] }
                : f)],
            LibrarySort = backup.LibrarySort,
            Editing = selection ? backup.Editing : null,
            GameProfiles = [.. backup.GameProfiles.Select(p => MadeIn170(p.Crosshair) ? p with { Crosshair = "" } : p)],
            AutoSwitch = backup.AutoSwitch,
            Scale = backup.Scale,
            NudgeKeys = backup.NudgeKeys,
            PreviewBackdrop = backup.PreviewBackdrop,
        };
        // Taking the higher of both sets keeps new ids from reusing one already handed out by
        // either build.
        return merged with { LastId = Math.Max(CrosshairIds.Highest(backup), CrosshairIds.Highest(merged)) };
    }

    /// <summary>
    /// The set to go on with after a build using the older format rewrote the file: designs come
    /// back from the backup where the older build saw them the same, and pad, shortcuts, keys,
    /// positions and the keep-running choice are taken from the backup.
    /// </summary>
    public static CrosshairSettings MergeFrom170(CrosshairSettings older, CrosshairSettings backup)
    {
        ArgumentNullException.ThrowIfNull(older);
        ArgumentNullException.ThrowIfNull(backup);
        // Shortcuts survive only when their crosshair is still saved in the older file or is a
        // preset.
        var there = older.Saved.Select(s => s.Id).Concat(CrosshairPresets.All.Select(p => p.Id)).ToHashSet(StringComparer.Ordinal);
        var kept = new Dictionary<string, SavedCrosshair>(StringComparer.Ordinal);
        foreach (var saved in backup.Saved) kept.TryAdd(saved.Id, saved);
        var merged = older with
        {
            Design = Restore180(older.Design, backup.Design),
            Saved = [.. older.Saved.Select(s => kept.TryGetValue(s.Id, out var was)
                ? s with { Design = Restore180(s.Design, was.Design) }
                : s)],
            Pad = backup.Pad,
            Shortcuts = [.. backup.Shortcuts.Where(s => there.Contains(s.Crosshair))],
            NextKeys = backup.NextKeys,
            NextPad = backup.NextPad,
            Positions = backup.Positions,
            KeepRunning = backup.KeepRunning,
        };
        // Taking the higher of both sets keeps new ids from reusing one already handed out by
        // either build.
        return merged with { LastId = Math.Max(CrosshairIds.Highest(backup), CrosshairIds.Highest(merged)) };
    }

    /// <summary>
    /// The backup design wins only when both designs turn out equal after conversion to the older
    /// format, so any change the older build made keeps its own version.
    /// </summary>
    private static CrosshairDesign Restore180(CrosshairDesign seen, CrosshairDesign had)
        => As170(seen) == As170(had) ? had : seen;

    /// <summary>
    /// What a crosshair becomes in the older format: text layers turn into empty image layers,
    /// image layers stay, other layers lose their rotation, and the glow is switched off.
    /// </summary>
    public static CrosshairDesign As170(CrosshairDesign design)
    {
        ArgumentNullException.ThrowIfNull(design);
        // Layer kinds other than text and image keep everything but their rotation.
        return design.WithLayers(design.EffectiveLayers
            .Select(l => l.Kind switch
            {
                CrosshairLayerKind.Text => l with { Kind = CrosshairLayerKind.Image, Text = null, Image = null },
                CrosshairLayerKind.Image => l,
                _ => l with { Rotation = 0 },
            }))
            with
        {
            // Every converted design gets the same glow values, so glow never makes two designs
            // differ in the older format.
            Glow = 0,
            GlowStrength = CrosshairDesign.DefaultGlowStrength,
        };
    }

    /// <summary>
    /// A backup design with no layers is never restored, so the older build's design stays.
    /// </summary>
    private static CrosshairDesign Restore(CrosshairDesign seen, CrosshairDesign? had)
        => had is not null && had.Layers is { Count: > 0 } && SameIn170(seen, had) ? had : seen;

    /// <summary>
    /// Whether two designs look the same once clamped to the ranges the older format knows.
    /// </summary>
    public static bool SameIn170(CrosshairDesign a, CrosshairDesign b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        var x = Simple(a);
        var y = Simple(b);
        // Only these simple fields are compared; layers, glow and scale play no part.
        return x.length == y.length && x.gap == y.gap && x.thickness == y.thickness && x.outline == y.outline
               && x.dot == y.dot && x.circle == y.circle && x.top == y.top
               && x.right == y.right && x.left == y.left && x.bottom == y.bottom && x.seeThrough == y.seeThrough && x.rgb == y.rgb;
    }

    private static (int length, int gap, int thickness, int outline, int dot, int circle, bool top,
        bool right, bool left, bool bottom, int seeThrough, uint rgb) Simple(CrosshairDesign d)
    {
        // Values outside the older ranges compare equal once clamped; a length of 45 and one of 30
        // both become 30.
        return (
            Math.Clamp(d.Length, 0, 30),
            Math.Clamp(d.Gap, 0, 20),
            Math.Clamp(d.Thickness, 1, 10),
            Math.Clamp(d.Outline, 0, 3),
            Math.Clamp(d.Dot, 0, 10),
            Math.Clamp(d.Circle, 0, 30),
            d.TopLine, d.RightLine, d.LeftLine, d.BottomLine,
            Math.Clamp(d.SeeThrough, 0, 90),
            d.Rgb);
    }

    /// <summary>
    /// Every image id used by the current design or a saved crosshair.
    /// </summary>
    public static IEnumerable<string> ImageIds(CrosshairSettings? settings)
        => settings is null
            ? []
            : new[] { settings.Design }.Concat(settings.Saved.Select(s => s.Design))
                .SelectMany(d => d.Layers ?? [])
                .Where(l => l.Kind == CrosshairLayerKind.Image && l.Image is not null)
                .Select(l => l.Image!);
}
