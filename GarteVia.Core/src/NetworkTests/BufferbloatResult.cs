using GarteVia.Core.Localization;

namespace GarteVia.Core.NetworkTests;

/// <summary>What the bufferbloat test found out about a connection.</summary>
/// <remarks>
/// What it reports is how much worse the connection's responses get while it is
/// busy, and roughly how fast the load itself moved.
/// </remarks>
public sealed record BufferbloatResult(
    double? IdleMs,
    double? DownloadMs,
    double? UploadMs,
    int Sent,
    int Lost)
{
    /// <summary>The throughput the load itself actually achieved, where it was measured.</summary>
    /// <remarks>
    /// Null rather than zero when a direction could not be timed (too little data moved
    /// to read a rate off): a zero would read as "broken" when it only means the test
    /// finished before there was anything to measure.
    /// </remarks>
    public double? DownloadMbps { get; init; }
    /// <summary>
    /// The same null-for-unmeasured rule applies to upload.
    /// </summary>
    public double? UploadMbps { get; init; }

    /// <summary>How the measurement ended.</summary>
    public BufferbloatProblem Problem { get; init; }

    /// <summary>Milliseconds of delay the download test adds over the idle reading.</summary>
    public double? AddedDownload => IdleMs is { } idle && DownloadMs is { } busy ? Math.Max(0, busy - idle) : null;

    /// <summary>Milliseconds of delay the upload test adds over the idle reading.</summary>
    public double? AddedUpload => IdleMs is { } idle && UploadMs is { } busy ? Math.Max(0, busy - idle) : null;

    /// <summary>A letter grade: A through F, or ? when there is nothing to grade.</summary>
    /// <remarks>
    /// Graded on how much the connection lags when it is busy downloading or uploading,
    /// which is the whole of bufferbloat: a fast line that goes to pieces under load is
    /// worse for games than a slower one that doesn't.
    ///
    /// No idle reading, or a run that did not complete, is no grade at all, so it
    /// returns ? rather than F.
    /// </remarks>
    public string Grade
    {
        get
        {
            // Any end other than None is "?", even with an idle reading, so a stopped run is
            // never graded from partial numbers.
            if (IdleMs is not { } || Problem != BufferbloatProblem.None)
            {
                return "?";
            }

            // A direction with no reading at all under load is graded as the worst.
            if (AddedDownload is not { } down || AddedUpload is not { } up)
            {
                // F here rather than "?": the idle baseline exists, so the missing direction is
                // taken as the load breaking responses.
                return "F";
            }

            // The worse direction sets the grade: 25 ms down and 70 ms up is a C, not an A.
            var worst = Math.Max(down, up);

            // Bounds are inclusive: exactly 30 ms added is still an A, 30.1 is a B.
            return worst switch
            {
                <= 30 => "A",
                <= 60 => "B",
                <= 200 => "C",
                <= 400 => "D",
                _ => "F",
            };
        }
    }

    /// <summary>Plain language explanation of the grade, for the page.</summary>
    public string Explanation => Problem switch
    {
        // The wording differs for a total failure: the same test against two likely causes is a dead end.
        BufferbloatProblem.NoTraffic => Loc.T("Couldn't reach the speed test server, so the test couldn't load your connection. A VPN, proxy or firewall may be blocking it: pause it for a moment and try again."),
        BufferbloatProblem.TimedOut => Loc.T("The test took too long and was stopped. A VPN, proxy or firewall may be slowing it down: pause it for a moment and try again."),
        _ => Grade switch
        {
            "A" => Loc.T("Your connection stays responsive when it's busy. Bufferbloat isn't a problem here."),
            "B" => Loc.T("A small delay is added when your connection is busy. Most players won't notice."),
            "C" => Loc.T("Ping rises noticeably when someone downloads, streams or uploads. Games can feel laggy then."),
            "D" or "F" => Loc.T("Ping rises a lot when your connection is busy: this is bufferbloat, and it causes lag spikes in games."),
            _ => Loc.T("The server didn't answer, so the test couldn't measure anything."),
        },
    };

    /// <summary>What to do about it, or that there is nothing to do.</summary>
    public string Tip => Problem != BufferbloatProblem.None
        ? Loc.T("Pause your VPN or proxy, or let the speed test server through your firewall, then run the test again.")
        : Grade is "A" or "?"
            ? Loc.T("Nothing to do.")
            : Loc.T("The fix is on your router, not your PC: turn on Smart Queue Management (SQM), \"cake\", \"fq_codel\" or the gaming/Adaptive QoS feature, and set it to about 90 % of your measured speeds. If your router has none, many newer routers do.");

    /// <summary>One-line summary of the numbers, for Copy as text.</summary>
    public string Summary(Func<double?, string> ms) => Problem switch
    {
        BufferbloatProblem.None => Loc.T($"Idle {ms(IdleMs)} · downloading {ms(DownloadMs)} (+{ms(AddedDownload)}) · uploading {ms(UploadMs)} (+{ms(AddedUpload)}) · {Lost} of {Sent} lost"),
        _ => string.Empty,
    };

    /// <summary>The achieved download/upload speeds for display, or null when neither was measured.</summary>
    public string? Speeds
    {
        get
        {
            // Uses the current culture for the decimal mark; "0.#" keeps one decimal at most, so
            // 94.56 shows as 94.6 and 100 as 100.
            string Mbps(double v) => $"{v.ToString("0.#")} Mbps";

            // Each direction is shown only if it was timed; null for both hides the line rather
            // than showing zero.
            return DownloadMbps is { } down && UploadMbps is { } up
                ? Loc.T($"About {Mbps(down)} down · {Mbps(up)} up")
                : DownloadMbps is { } onlyDown
                    ? Loc.T($"About {Mbps(onlyDown)} down")
                    : UploadMbps is { } onlyUp
                        ? Loc.T($"About {Mbps(onlyUp)} up")
                        : null;
        }
    }
}
