using System.Globalization;

namespace GarteVia.Core.Crosshair;

public static class CrosshairIds
{
    public const string Prefix = "my-";

    /// <summary>The largest number an id may carry.</summary>
    private const int MaxNumber = 999999999;

    /// <summary>The number in <c>my-N</c>, or 0 for every other id, including <c>my-</c> and <c>my-0</c>.</summary>
    public static int NumberOf(string? id)
    {
        // NumberStyles.None refuses signs, spaces and "my-+5"; overflow beyond int fails TryParse,
        // and "my-" gives 0.
        if (id is null || !id.StartsWith(Prefix, StringComparison.Ordinal) ||
            !int.TryParse(id.AsSpan(Prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var number) ||
            number > MaxNumber)
            return 0;
        return number;
    }

    public static string Make(int number) => $"{Prefix}{number.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>Every id <paramref name="settings"/> hangs on anything.</summary>
    public static IEnumerable<string> Mentioned(CrosshairSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return settings.Saved.Select(static s => s.Id)
            .Concat(settings.GameProfiles.Select(static p => p.Crosshair))
            .Concat(settings.Favourites)
            .Concat(settings.Recent)
            .Concat(settings.Folders.SelectMany(static f => f.Items))
            .Concat(settings.Shortcuts.Select(static s => s.Crosshair))
            .Append(settings.Selected).Append(settings.Editing).Append(settings.AimCrosshair);
    }

    public static int Highest(CrosshairSettings settings) =>
        Math.Max(Math.Clamp(settings.LastId, 0, MaxNumber), Mentioned(settings).Select(NumberOf).DefaultIfEmpty(0).Max());

    /// <summary>The next number, past every one mentioned.</summary>
    public static int Next(CrosshairSettings settings) => Highest(settings) + 1;
}
