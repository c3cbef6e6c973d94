using System.Collections.Immutable;
using System.Globalization;

using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// Pauses Windows Update by setting the start and end times of the all-, feature- and
/// quality-update pauses. No service is stopped; updates resume by themselves when the pause ends.
/// </summary>
public sealed class WindowsUpdatePauseTweak : DeclarativeTweak
{
    /// <summary>The longest pause, in days.</summary>
    public const int MaxDays = 35;

    /// <summary>The key the pause lives under.</summary>
    public static readonly RegistryPath Key = RegistryPath.Parse(@"HKLM\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings", RegistryViewKind.Native64);

    /// <summary>The three start values.</summary>
    public static IReadOnlyList<string> StartValueNames { get; } = ["PauseUpdatesStartTime", "PauseFeatureUpdatesStartTime", "PauseQualityUpdatesStartTime"];

    /// <summary>The three expiry values, matching <see cref="StartValueNames"/> one for one.</summary>
    public static IReadOnlyList<string> EndValueNames { get; } = ["PauseUpdatesExpiryTime", "PauseFeatureUpdatesEndTime", "PauseQualityUpdatesEndTime"];

    /// <summary>
    /// The values are week counts that Describe parses; any other text makes no change.
    /// </summary>
    private static readonly TweakChoice ChoiceDefinition = new(
        "Pause for",
        [
            new("1", "1 week"),
            new("2", "2 weeks"),
            new("3", "3 weeks"),
            new("4", "4 weeks"),
            new("5", "5 weeks (the longest Windows allows)"),
        ]);

    /// <inheritdoc/>
    public override TweakChoice Choice => ChoiceDefinition;

    /// <inheritdoc/>
    public override IReadOnlyList<TargetPattern> DeclaredTargets =>
        [.. StartValueNames.Concat(EndValueNames).Select(n => TargetPattern.For(new RegistryValueChange(Key, n, null)))];

    /// <inheritdoc/>
    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context)
    {
        // Without a clock or a week count from 1 to 5 nothing is written.
        if (context.Now is not { } now || !int.TryParse(context.Option, NumberStyles.None, CultureInfo.InvariantCulture, out var weeks)
            || weeks is < 1 or > 5)
        {
            return [];
        }

        // Dropping the fractional seconds makes the written start time equal the time it stands
        // for, because Format keeps whole seconds only.
        var start = now.ToUniversalTime();
        start = new DateTimeOffset(start.Year, start.Month, start.Day, start.Hour, start.Minute, start.Second, TimeSpan.Zero);
        // Capped at 35 days, so 5 weeks gives exactly 35 and the cap is reached but never cut
        // short.
        var end = start.AddDays(Math.Min(weeks * 7, MaxDays));

        // All three pauses share one start and one end, so the end value read by PausedUntil
        // matches the other two.
        return
        [
            .. StartValueNames.Select(n => Spec(n, start)),
            .. EndValueNames.Select(n => Spec(n, end)),
        ];
    }

    /// <inheritdoc/>
    public override string? StatusNote(TweakContext context)
    {
        // A missing clock or an unreadable expiry gives no note at all.
        ArgumentNullException.ThrowIfNull(context);
        if (context.Now is not { } now || PausedUntil(context.Machine.Registry) is not { } until)
        {
            return null;
        }

        // The display date moves to the user's time zone when one is known; otherwise it stays in
        // UTC.
        var aware = context.LocalTimeZone is { } zone ? TimeZoneInfo.ConvertTime(until, zone) : until;
        var when = aware.ToString(Loc.T("d MMM yyyy"), Loc.DateCulture);
        // The comparison uses the instants, not the shown date, so a pause that ends later today
        // still reads as paused.
        return until <= now ? Loc.T($"The pause ended on {when}: Windows Update is running again.") : Loc.T($"Windows Update is paused until {when}. It resumes by itself then.");
    }

    /// <summary>
    /// When the pause ends, read from the all-updates expiry, or null when it is not set.
    /// </summary>
    public static DateTimeOffset? PausedUntil(IRegistryReader registry)
    {
        ArgumentNullException.ThrowIfNull(registry);
        // The string is read as UTC when it carries no offset, so a value written by Format reads
        // back unchanged.
        return registry.Read(Key, EndValueNames[0]).Value is RegistryValue.Str { Value: var raw }
            && DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var until)
                ? until
                : null;
    }

    /// <summary>
    /// Formats an instant as UTC with seconds precision, a literal <c>T</c> and <c>Z</c>.
    /// </summary>
    public static string Format(DateTimeOffset utc) =>
        utc.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Every pause value is stored as a string, not a DWord.
    /// </summary>
    private static RegistryValueChange Spec(string name, DateTimeOffset utc) => new(Key, name, new RegistryValue.Str(Format(utc)));
}
