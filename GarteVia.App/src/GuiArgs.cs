namespace GarteVia.App;

/// <summary>
/// The switches the GUI is started with: the token handed over after an update,
/// plus the developer switches.
/// </summary>
internal sealed record GuiArgs(string? AfterUpdateToken, string? DevUpdateFeed,
    string? DevPretendVersion, bool DevFailStart, bool DevChooseLanguage = false,
    DateTimeOffset? DevSeasonDate = null)
{
    /// <summary>
    /// The date the simulated season starts on
    /// (<c>--dev-season-date 2026-06-15</c>) — developer builds only;
    /// <see cref="SeasonTime"/> is where it lands.
    /// </summary>
    public const string DevSeasonDateFlag = "--dev-season-date";

    /// <summary>
    /// The update feed to point at (<c>--dev-update-feed …</c>).
    /// </summary>
    public const string DevUpdateFeedFlag = "--dev-update-feed";

    /// <summary>
    /// The version to pretend to be (<c>--dev-pretend-version 1.9.1</c>).
    /// </summary>
    public const string DevPretendVersionFlag = "--dev-pretend-version";

    /// <summary>
    /// Make the startup fail (<c>--dev-fail-start</c>).
    /// </summary>
    public const string DevFailStartFlag = "--dev-fail-start";

    /// <summary>
    /// Put the language chooser on the screen at startup (<c>--dev-choose-language</c>).
    /// </summary>
    public const string DevChooseLanguageFlag = "--dev-choose-language";

    /// <summary>
    /// A build whose version names a pre-release — the switches that only make
    /// sense in one are out of reach otherwise.
    /// </summary>
    public static bool IsDeveloperBuild =>
        GarteVia.Core.Updates.AppVersion.TryParse(GarteVia.Core.ProductInfo.Version, out var v)
        && v.IsPreRelease;

    /// <summary>
    /// Carve the GUI's switches out of <paramref name="args"/>; whatever is left
    /// stays in the list.
    /// </summary>
    public static GuiArgs Take(List<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        // Values are taken in this order, so a flag that sits right after an earlier switch is
        // consumed as that switch's value.
        var token = Switch(GarteVia.Core.Updates.UpdateInstaller.AfterUpdateFlag);
        var feed = Switch(DevUpdateFeedFlag);
        var pretendVersion = Switch(DevPretendVersionFlag);
        // Flags without a value are removed by exact match; only the first occurrence goes, and
        // the result says whether it was there.
        var failStart = args.Remove(DevFailStartFlag);
        var chooseLanguage = args.Remove(DevChooseLanguageFlag);
        // A missing or unparsable date gives null rather than failing the start; the switch is
        // still taken off the list either way.
        var seasonDate = DateTimeOffset.TryParse(
            Switch(DevSeasonDateFlag),
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var seasonDateParsed)
            ? seasonDateParsed : (DateTimeOffset?)null;

        // Only a non-empty token of hex digits is accepted.
        if (token is not { Length: > 0 } || !token.All(char.IsAsciiHexDigit))
            token = null;

        return new GuiArgs(token, feed, pretendVersion, failStart, chooseLanguage, seasonDate);

        // Take one switch's value off the command line — null when it's absent or
        // its value is missing.
        string? Switch(string flag)
        {
            var index = args.IndexOf(flag);
            if (index < 0) return null;
            var value = index + 1 < args.Count ? args[index + 1] : null;
            // Removes the flag together with the item after it, whatever that item is; when the
            // flag is last, only the flag goes. A value that is itself another switch is swallowed
            // here.
            args.RemoveRange(index, value is null ? 1 : 2);
            return value;
        }
    }

    /// <summary>
    /// No switches at all — the plain start.
    /// </summary>
    public static GuiArgs None { get; } = new((string?)null, (string?)null, (string?)null, false);

    /// <summary>
    /// The switches this run was started with; <see cref="None"/> until someone
    /// sets it.
    /// </summary>
    public static GuiArgs Current { get; set; } = None;

    /// <summary>
    /// The time this developer build carries:
    /// <see cref="DevSeasonDateFlag"/> names where it starts, then it runs on from
    /// there. Null in a non-developer build, or when the switch wasn't given.
    /// </summary>
    /// <seealso cref="TimeProvider"/>
    public static TimeProvider? SeasonTime
    {
        get
        {
            // The date is honoured only in a developer build, so a release build started with the
            // switch keeps the real clock.
            if (!IsDeveloperBuild || Current.DevSeasonDate is not { } start)
                return null;
            // Each read builds a new clock, so its elapsed time counts from that read, not from
            // startup; a caller wanting one running season should keep the instance.
            return new DevSeasonClock(start);
        }
    }

    /// <summary>
    /// A <see cref="TimeProvider"/> that starts at a chosen instant and runs on with
    /// the elapsed time since it was created.
    /// </summary>
    private sealed class DevSeasonClock : TimeProvider
    {
        /// <summary>
        /// The monotonic stopwatch stamp makes the simulated time advance with real elapsed time
        /// and ignores changes to the system clock.
        /// </summary>
        private readonly long _began = global::System.Diagnostics.Stopwatch.GetTimestamp();
        private readonly DateTimeOffset _start;
        public DevSeasonClock(DateTimeOffset start) => _start = start;
        /// <summary>
        /// An offset like 2026-06-15T00:00+02:00 becomes 2026-06-14T22:00Z, then grows by the
        /// elapsed time.
        /// </summary>
        public override DateTimeOffset GetUtcNow() =>
            _start.ToUniversalTime() + global::System.Diagnostics.Stopwatch.GetElapsedTime(_began);
    }
}
