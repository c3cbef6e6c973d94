using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>Puts one of the app's bundled wallpapers on the desktop.</summary>
public sealed class WallpaperTweak : DeclarativeTweak
{
    /// <summary>The registry key a user's own wallpaper lives under.</summary>
    public static readonly RegistryPath Desktop = RegistryPath.Parse(@"HKCU\Control Panel\Desktop", RegistryViewKind.Native64);

    /// <summary>Where Windows remembers whether the user chose a picture, Spotlight or slideshow.</summary>
    public static readonly RegistryPath BackgroundKey = RegistryPath.Parse(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Wallpapers", RegistryViewKind.Native64);

    /// <summary>The four pictures offered, in menu order: each carries its own thumbnail.</summary>
    public static IReadOnlyList<TweakChoiceValue> Pictures { get; } =
    [
        new("nebula", "Nebula: purple clouds and stars", "nebula-thumb.jpg"),
        new("neon-grid", "Neon grid: a sun over a glowing grid", "neon-grid-thumb.jpg"),
        new("ember", "Ember: warm out-of-focus lights", "ember-thumb.jpg"),
        new("tide", "Tide: layered teal waves", "tide-thumb.jpg"),
    ];

    /// <summary>
    /// Built once and reused, so every read of Choice returns the same definition.
    /// </summary>
    private static readonly TweakChoice ChoiceDefinition = new("Wallpaper", Pictures);

    /// <inheritdoc/>
    public override TweakChoice Choice => ChoiceDefinition;

    /// <inheritdoc/>
    public override IReadOnlyList<TargetPattern> DeclaredTargets =>
        [.. new[] { "Wallpaper", "WallpaperStyle", "TileWallpaper" }.Select(n => TargetPattern.For(new RegistryValueChange(Desktop, n, null)))];

    /// <inheritdoc/>
    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context)
    {
        // Without an app data folder or a known picture there is nothing to write, and an empty
        // list means no change at all.
        if (context.AppData is not { } appData
            || Pictures.FirstOrDefault(p => p.Value == context.Option) is not { } picture)
        {
            return [];
        }

        // Style 10 with tiling off writes the "Fill" layout, whatever layout the user had before.
        return
        [
            new RegistryValueChange(Desktop, "Wallpaper", new RegistryValue.Str(AppPaths.WallpaperFile(appData, picture.Value).Value)),
            new RegistryValueChange(Desktop, "WallpaperStyle", new RegistryValue.Str("10")),
            new RegistryValueChange(Desktop, "TileWallpaper", new RegistryValue.Str("0")),
        ];
    }

    /// <summary>Why the wallpaper can't be applied right now, or null when it can be.</summary>
    public static string? WhyNot(TweakContext context)
    {
        // This is checked before the registry is read, because the background check below always
        // dereferences the context.
        ArgumentNullException.ThrowIfNull(context);

        // Only a stored DWord other than 0 blocks the change; a missing value lets it through.
        if (context.Machine.Registry.Read(BackgroundKey, "BackgroundType").Value is RegistryValue.DWord { Value: not 0 })
        {
            return Loc.T("Your desktop background is a slideshow, Windows Spotlight or a plain colour. Choose Settings › Personalization › Background › Picture first, so Undo can put yours back exactly.");
        }

        // The file check runs only for a known picture, so an unknown option passes here and
        // Describe then returns no changes.
        if (context.AppData is { } appData
            && context.Option is { } option
            && Pictures.Any(p => p.Value == option)
            && !context.Machine.GameFiles.FileExists(AppPaths.WallpaperFile(appData, option)))
        {
            // The picture is written to disk elsewhere; pointing the registry at a missing file
            // would leave the desktop blank.
            return Loc.T("The wallpaper isn't ready yet: open General › Quality of life in Combo's Tweaks once, then try again.");
        }

        return null;
    }

    /// <inheritdoc/>
    public override string? StatusNote(TweakContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // A wallpaper that is missing or not a string gives no note.
        if (context.AppData is not { } appData
            || context.Machine.Registry.Read(Desktop, "Wallpaper").Value is not RegistryValue.Str { Value: var current })
        {
            return null;
        }

        // Paths are compared ignoring case, matching the case-insensitive file paths Windows uses.
        var picture = Pictures.FirstOrDefault(p => string.Equals(AppPaths.WallpaperFile(appData, p.Value).Value, current, StringComparison.OrdinalIgnoreCase));
        if (picture is null)
        {
            // The desktop shows a picture that is not one of ours, so there is nothing to report.
            return null;
        }

        // The label reads "Nebula: purple clouds and stars"; the note names the part before the colon.
        var shortName = picture.Label[..picture.Label.IndexOf(':', StringComparison.Ordinal)];
        // The short name is translated on its own before it is placed in the sentence.
        return Loc.T($"Your desktop shows Combo's Tweaks' {Loc.T(shortName)} wallpaper.");
    }
}
