/*
 * Drives the in-app update cycle for a view that binds to these properties. StartAsync reads the
 * saved UpdateState, re-verifies the last stored update file and shows a banner or an offer, then
 * runs a delayed CheckAsync that fetches, verifies and stores a newer file. The Stage property
 * moves the update screen from Closed to WhatsNew, then Working, then Restarting or Failed, and
 * the button commands route through it. UpdateNowAsync downloads, waits out running changes and
 * games, then hands the file to UpdateInstaller. The version pair it saves lets the next launch
 * confirm success.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using GarteVia.Core;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Engine;
using GarteVia.Core.Localization;
using GarteVia.Core.Updates;
using GarteVia.Presentation.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Updates;

/// <summary>
/// Keeps the app current: it asks the website for the latest version in the background, checks the
/// signature, and shows the update screen when there is one. The update only replaces the app, so
/// settings, the licence, backups and Quick Optimise history stay.
/// </summary>
public sealed partial class UpdateViewModel : ObservableObject
{
    /// <summary>
    /// Shared localised texts: the first is for the game-pause notice, and the second is also
    /// appended to Subtitle.
    /// </summary>
    public static string PausedText => Loc.T("Paused while you're gaming — close the game to continue");

    public static string KeptText => Loc.T("Your settings, backups, licence and Quick Optimise history stay.");

    /// <summary>
    /// Opened by OpenDownloadPage, which is the secondary button once an update has failed.
    /// </summary>
    public const string DownloadPage = "https://gartevia.com/download";

    /// <summary>
    /// Supplies the running version, the feed, the trusted keys, the downloader, file access and
    /// the launcher used throughout.
    /// </summary>
    private readonly UpdateSources _sources;
    /// <summary>
    /// Persists the check results and the UpdatedFrom/UpdatedTo pair across launches; every write
    /// goes through Update with a record copy.
    /// </summary>
    private readonly UpdateStateStore _state;
    private readonly Func<bool> _checksAllowed;
    private readonly IEngineLog _log;
    private readonly TimeProvider _time;
    /// <summary>
    /// Optional; when null, the game waits in WaitWhileGamingAsync return at once.
    /// </summary>
    private readonly BackgroundPause? _pause;
    private readonly IUpdateHost? _host;
    private readonly IShellActions? _shell;
    private readonly AppPaths _paths;
    /// <summary>
    /// Set only while UpdateNowAsync is downloading or waiting, so Cancel in SecondaryAction can
    /// reach it.
    /// </summary>
    private CancellationTokenSource? _work;
    /// <summary>
    /// Once the user closes the banner, automatic checks stop reopening it for the rest of this
    /// session; manual checks still do.
    /// </summary>
    private bool _bannerClosedByUser;
    /// <summary>
    /// The version the user chose Later for; ShowOffer keeps its banner hidden until a manual check
    /// clears it.
    /// </summary>
    private string? _laterVersion;
    /// <summary>
    /// Notes of the version just installed, kept after Offer becomes null so the success banner can
    /// still offer what's new.
    /// </summary>
    private IReadOnlyList<string> _updatedNotes = [];

    public UpdateViewModel(
        UpdateSources sources,
        UpdateStateStore state,
        AppPaths paths,
        Func<bool> checksAllowed,
        IEngineLog log,
        TimeProvider time,
        BackgroundPause? pause = null,
        IUpdateHost? host = null,
        IShellActions? shell = null)
    {
        // Only these two are checked; the other required arguments are stored as given.
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(state);

        _sources = sources;
        _state = state;
        _paths = paths;
        _checksAllowed = checksAllowed;
        _log = log;
        _time = time;
        _pause = pause;
        _host = host;
        _shell = shell;
    }

    /// <summary>
    /// Skipped entirely by test builds in StartAsync.
    /// </summary>
    public TimeSpan FirstCheckDelay { get; init; } = UpdatePolicy.FirstCheckDelay;

    /// <summary>Whether the update screen may open by itself after a finished check.</summary>
    public Func<bool> CanAsk { get; set; } = () => true;

    public string RunningVersion => _sources.Running.ToString();

    /// <summary>The update replaces the app's files, so it waits until nothing is being changed.</summary>
    public OperationRunner? Changes { get; init; }

    /// <summary>
    /// Null when no verified manifest is newer than the running version according to
    /// UpdatePolicy.OfferFor.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title), nameof(Subtitle), nameof(Notes), nameof(Footer))]
    public partial UpdateOffer? Offer { get; private set; }

    // === The update screen ===

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOpen), nameof(ShowNotes), nameof(ShowSteps), nameof(CanClose), nameof(Primary), nameof(Secondary), nameof(ShowPrimary), nameof(ShowSecondary), nameof(Footer), nameof(FooterIsSigned))]
    public partial UpdateStage Stage { get; private set; } = UpdateStage.Closed;

    /// <summary>
    /// The screen counts as open in every stage except Closed, including Working and Restarting,
    /// when CanClose is false.
    /// </summary>
    public bool IsOpen => Stage != UpdateStage.Closed;

    public string Title => Offer is { } offer ? Loc.T($"Update to {offer.Version}") : Loc.T("Updates");

    public string Subtitle => Offer is not { } offer
        ? string.Empty
        : Loc.T($"You have {RunningVersion}. It takes about a minute.") + " " + KeptText;

    /// <summary>
    /// Falls back to the installed version's notes when nothing is on offer.
    /// </summary>
    public IReadOnlyList<string> Notes => Offer?.Manifest.Notes ?? _updatedNotes;

    public bool ShowNotes => Stage == UpdateStage.WhatsNew;

    /// <summary>
    /// Shown while working, restarting or failed, and only once there are steps to show.
    /// </summary>
    public bool ShowSteps => Stage is UpdateStage.Working or UpdateStage.Restarting or UpdateStage.Failed && Steps.Count > 0;

    /// <summary>
    /// Filled with download, install and restart rows by UpdateNowAsync, and cleared on cancel or
    /// when what's new reopens.
    /// </summary>
    public ObservableCollection<UpdateStepRow> Steps { get; } = [];

    /// <summary>Waiting for the game to close.</summary>
    [ObservableProperty] public partial bool IsPausedForGame { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowError))]
    public partial string? Error { get; private set; }

    public bool ShowError => Error != null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowNote))]
    public partial string? Note { get; private set; }

    public bool ShowNote => Note != null;

    /// <summary>
    /// The screen can't be dismissed mid-update; Close is a no-op in Working and Restarting.
    /// </summary>
    public bool CanClose => Stage is UpdateStage.WhatsNew or UpdateStage.Failed;

    /// <summary>
    /// Each label here has a matching branch in PrimaryActionAsync or SecondaryAction; a null label
    /// hides the button.
    /// </summary>
    public string? Primary => Stage switch
    {
        UpdateStage.WhatsNew => Loc.T("Update now"),
        UpdateStage.Failed => Loc.T("Try again"),
        _ => null,
    };

    public string? Secondary => Stage switch
    {
        UpdateStage.WhatsNew => Loc.T("Later"),
        UpdateStage.Working => Loc.T("Cancel"),
        UpdateStage.Failed => Loc.T("Open the Download page"),
        _ => null,
    };

    public bool ShowPrimary => Primary != null;

    public bool ShowSecondary => Secondary != null;

    /// <summary>
    /// Outside Failed, the size comes from the manifest's download bytes, formatted by Mb; a
    /// manifest with no download gives an empty footer.
    /// </summary>
    public string Footer => Stage != UpdateStage.Failed
        ? Offer?.Manifest.Download is { } download
            ? Loc.T($"Signed by Combo's Tweaks · {Mb(download.Bytes)} MB")
            : string.Empty
        : Loc.T("Details are in the log.");

    public bool FooterIsSigned => Stage != UpdateStage.Failed;

    // === Today's check ===

    [ObservableProperty] public partial string LastCheckText { get; private set; } = Loc.T("Not checked yet.");

    // === Starting ===

    /// <summary>Tidies anything an update started, reads the last state, and asks the website without bothering the user.</summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Re-verifies the stored file so a banner appears before any network check.
        var state = _state.Load();

        // Matches when the previous copy wrote UpdatedTo just before installing and this launch
        // runs exactly that version, compared ordinally.
        if (state.UpdatedTo is { } updated && string.Equals(updated, RunningVersion, StringComparison.Ordinal))
        {
            _log.Info($"Update: now running {updated} (was {state.UpdatedFrom}).");
            // Verified gives null for a missing or unreadable stored file, so the success banner
            // then has no what's new button.
            _updatedNotes = Verified(state)?.Notes ?? [];
            Banner("success", Loc.T($"Updated to {updated}"), Loc.T("Your settings, backups, licence and Quick Optimise history came along."));

            // So the next launch neither shows this again nor tries to undo a version that was never put back.
            _state.Update(s => s with { UpdatedFrom = null, UpdatedTo = null, PutBackVersion = null });
        }
        else
        {
            // Not just updated: offers whatever the stored file still allows, which may hide the
            // banner if nothing is newer.
            ShowOffer(Verified(state));
        }

        // Runs after the offer is restored; any leftover installer files in the updates folder are
        // deleted.
        RemoveDownloads();
        UpdateLastCheckText(state);

        // A test build checks straight away.
        if (!_sources.IsTest)
        {
            // Uses the injected TimeProvider, so tests can advance time instead of waiting.
            await Task.Delay(FirstCheckDelay, _time, cancellationToken).ConfigureAwait(true);
        }

        await CheckAsync(manual: false, cancellationToken).ConfigureAwait(true);
    }

    [RelayCommand]
    private Task CheckNowAsync() => CheckAsync(manual: true, CancellationToken.None);

    /// <summary>Automatic checks say nothing on failure — in a game it would be a notification at the worst moment.</summary>
    public async Task CheckAsync(bool manual, CancellationToken cancellationToken)
    {
        // Automatic checks are skipped when checks are switched off or the running build is a
        // pre-release; test builds and manual checks always proceed.
        if (!manual && !_sources.IsTest && (!_checksAllowed() || _sources.Running.IsPreRelease))
        {
            return;
        }

        var checkedAt = _time.GetUtcNow();
        string result;

        try
        {
            // A null result is treated as no file published yet, distinct from a network failure.
            var bytes = await _sources.Feed.FetchAsync(cancellationToken).ConfigureAwait(true);

            if (bytes is null)
            {
                result = Loc.T("There's no update file on the website yet.");
                _log.Info("Update check: no update file on the website yet.");
            }
            else
            {
                var current = _state.Load();
                // Passes the newest issue time already accepted, so the verifier can judge the new
                // file against it.
                var check = UpdateVerifier.Verify(bytes, _sources.TrustedKeys, current.NewestIssuedUtc);

                if (!check.Accepted)
                {
                    result = Loc.T("The update file couldn't be checked, so it was ignored.");
                    _log.Warn($"Update check: the file was refused ({check.Refusal}).");
                }
                else
                {
                    var manifest = check.Manifest!;
                    _log.Info($"Update check: {manifest.Version} (signed with \"{check.KeyId}\", issued {manifest.Issued:u}); running {RunningVersion}.");

                    // Saves both the issue time and the raw signed bytes, which StartAsync later
                    // re-verifies through Verified rather than trusting a parsed copy.
                    _state.Update(s => s with { NewestIssuedUtc = manifest.Issued, Latest = Convert.ToBase64String(bytes) });

                    var offer = UpdatePolicy.OfferFor(manifest, _sources.Running);

                    result = offer is not null
                        ? Loc.T($"Version {offer.Version} is available.")
                        : Loc.T("You have the newest version.");

                    // Unless the user closed the banner this session, the offer is refreshed; a
                    // manual check refreshes it regardless and also clears any Later choice.
                    if (!_bannerClosedByUser || manual)
                    {
                        ShowOffer(manifest, evenIfHidden: manual);
                        Ask();
                    }
                }
            }
        }
        catch (Exception e) when (e is IOException or HttpRequestException or TaskCanceledException or UnauthorizedAccessException)
        {
            // Every caught failure reaches the same message and is logged only at info level, so
            // nothing interrupts the user.
            result = Loc.T("Couldn't reach gartevia.com. It tries again next time you open Combo's Tweaks.");
            _log.Info($"Update check: couldn't reach the website ({e.GetType().Name}: {e.Message}).");
        }

        // Stored whatever the outcome; the returned state feeds the text like "You have the newest
        // version. Checked today at 09:14."
        var state = _state.Update(s => s with { LastCheckUtc = checkedAt, LastCheckResult = result });
        UpdateLastCheckText(state);
    }

    private UpdateManifest? Verified(UpdateState state)
    {
        if (state.Latest is not { } text)
        {
            return null;
        }

        try
        {
            // Called without an issue time, so a stored file is checked against the trusted keys
            // only; corrupt base64 lands in the catch below.
            return UpdateVerifier.Verify(Convert.FromBase64String(text), _sources.TrustedKeys).Manifest;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private void ShowOffer(UpdateManifest? manifest, bool evenIfHidden = false)
    {
        // A manifest no newer than the running version yields no offer, which clears Offer.
        var offer = manifest is null ? null : UpdatePolicy.OfferFor(manifest, _sources.Running);
        Offer = offer;

        if (offer is null)
        {
            // Only update bars are hidden here, so a success bar from StartAsync stays up.
            if (BannerShowsUpdate)
            {
                ShowBanner = false;
            }

            return;
        }

        // A manual check forgets the Later choice; otherwise the same version the user put off
        // keeps its banner hidden.
        if (evenIfHidden)
        {
            _laterVersion = null;
        }
        else if (string.Equals(_laterVersion, offer.Version, StringComparison.Ordinal))
        {
            ShowBanner = false;
            return;
        }

        // Unsupported takes the amber bar; the manifest's reason, when given, precedes the update
        // prompt.
        if (offer.Unsupported)
        {
            Banner(
                tone: "amber",
                title: Loc.T($"Version {RunningVersion} is no longer supported"),
                message: string.IsNullOrEmpty(offer.Manifest.MinimumSupportedReason)
                    ? Loc.T($"Update to {offer.Version} to keep getting fixes.")
                    : offer.Manifest.MinimumSupportedReason + " " + Loc.T($"Update to {offer.Version}."));
            return;
        }

        Banner("accent", Loc.T($"Version {offer.Version} is available"), offer.Manifest.Summary);
    }

    private void Ask()
    {
        // Opens the screen only when an offer's banner is visible, no screen stage is active and
        // the host allows it through CanAsk.
        if (Offer is not { } offer || !ShowBanner || Stage != UpdateStage.Closed || !CanAsk())
        {
            return;
        }

        _log.Info($"Update: {offer.Version} is out; the update screen asks.");
        OpenWhatsNew();
    }

    // === The banner ===

    [ObservableProperty, NotifyPropertyChangedFor(nameof(BannerIsAccent), nameof(BannerIsAmber), nameof(BannerIsSuccess), nameof(BannerIsWarning), nameof(BannerShowsUpdate), nameof(BannerShowsLater), nameof(BannerShowsClose), nameof(BannerShowsWhatsNew), nameof(BannerIcon))]
    public partial string BannerTone { get; private set; } = "accent";

    public bool BannerIsAccent => BannerTone == "accent";

    public bool BannerIsAmber => BannerTone == "amber";

    public bool BannerIsSuccess => BannerTone == "success";

    public bool BannerIsWarning => BannerTone == "warning";

    /// <summary>The two clear bars offer the update; a quiet answer to something that has passed is dismissed with the cross instead.</summary>
    public bool BannerShowsUpdate => BannerIsAccent || BannerIsAmber;

    public bool BannerShowsLater => BannerShowsUpdate;

    public bool BannerShowsClose => !BannerShowsUpdate;

    /// <summary>
    /// The update bars offer what's new; after an update lands, the success bar does too when there are notes.
    /// </summary>
    public bool BannerShowsWhatsNew => BannerShowsUpdate || (BannerIsSuccess && Offer is null && _updatedNotes.Count > 0);

    /// <summary>The icon for each tone, so each status still reads as a status without its colour.</summary>
    public string BannerIcon => BannerTone switch
    {
        "success" => "circle-check",
        "warning" => "rotate-ccw",
        "amber" => "triangle-alert",
        _ => "download",
    };

    [ObservableProperty]
    public partial bool ShowBanner { get; private set; }

    [ObservableProperty] public partial string BannerTitle { get; private set; } = string.Empty;

    [ObservableProperty] public partial string BannerMessage { get; private set; } = string.Empty;

    /// <summary>
    /// Sets the tone, title and message and shows the bar; the extra notification matters when the
    /// tone itself doesn't change.
    /// </summary>
    private void Banner(string tone, string title, string message)
    {
        BannerTone = tone;
        BannerTitle = title;
        BannerMessage = message;
        ShowBanner = true;
        // Needed when the tone repeats, since the generated setter raises no change then and
        // BannerShowsWhatsNew would stay stale.
        OnPropertyChanged(nameof(BannerShowsWhatsNew));
    }

    /// <summary>For example "Checked today at 09:14".</summary>
    private void UpdateLastCheckText(UpdateState state)
    {
        if (state.LastCheckUtc is not { } whenUtc)
        {
            // Before any check, the hint about the automatic check appears only while checks are
            // allowed.
            LastCheckText = _checksAllowed()
                ? Loc.T("Not checked yet: it checks a few seconds after the app opens.")
                : Loc.T("Not checked yet.");
            return;
        }

        // Both times go into the provider's local zone so the day comparison uses local dates.
        var when = TimeZoneInfo.ConvertTime(whenUtc, _time.LocalTimeZone);
        var today = TimeZoneInfo.ConvertTime(_time.GetUtcNow(), _time.LocalTimeZone).Date;
        var clock = when.ToString("HH:mm", CultureInfo.CurrentCulture);
        // The date pattern is itself localised and formatted with the localisation culture, while
        // the clock uses the current culture.
        var date = when.ToString(Loc.T("d MMM"), Loc.DateCulture);

        // A check at 23:50 yesterday reads "Checked yesterday at 23:50."; two or more days back
        // shows the date instead.
        var day = when.Date == today
            ? Loc.T($"Checked today at {clock}.")
            : when.Date == today.AddDays(-1)
                ? Loc.T($"Checked yesterday at {clock}.")
                : Loc.T($"Checked {date} at {clock}.");

        LastCheckText = state.LastCheckResult + " " + day;
    }

    // === What's new ===

    [RelayCommand]
    private void OpenWhatsNew()
    {
        // Without an offer there is nothing to update; the bar is the post-update success one.
        if (Offer is null)
        {
            // Nothing was pending, so the bar was the success after the update finished: its button opens
            // what's new on the website, matching the popup's text link.
            if (_updatedNotes.Count > 0)
            {
                // Does nothing when no shell actions were supplied.
                _shell?.OpenWebsite(new Uri("https://gartevia.com/changelog"));
            }

            return;
        }

        // Resets what a failed or cancelled run left before the screen shows the notes.
        Error = null;
        Note = null;
        Steps.Clear();
        Stage = UpdateStage.WhatsNew;
    }

    [RelayCommand]
    private void Later()
    {
        // Remembered only for this run of the app, so the offer returns on the next launch.
        if (Offer is { } offer)
        {
            _laterVersion = offer.Version;
            _log.Info($"Update: {offer.Version} later (asks again next time Combo's Tweaks opens).");
        }

        ShowBanner = false;
        Stage = UpdateStage.Closed;
    }

    [RelayCommand]
    private void CloseBanner()
    {
        // Unlike Later, this suppresses banners from later automatic checks for any version.
        ShowBanner = false;
        _bannerClosedByUser = true;
    }

    [RelayCommand]
    private void OpenChangelog()
    {
        // Ignored silently when the manifest has no notes link or it isn't an absolute URI.
        if (Offer?.Manifest.NotesUrl is { } notes && Uri.TryCreate(notes, UriKind.Absolute, out var uri))
        {
            _shell?.OpenWebsite(uri);
        }
    }

    [RelayCommand]
    private void OpenDownloadPage() => _shell?.OpenWebsite(new Uri(DownloadPage));

    [RelayCommand]
    private void Close()
    {
        if (CanClose)
        {
            Stage = UpdateStage.Closed;
        }
    }

    [RelayCommand]
    private void SecondaryAction()
    {
        // Mirrors the Secondary labels stage by stage; other stages do nothing.
        switch (Stage)
        {
            case UpdateStage.WhatsNew:
                Later();
                break;
            case UpdateStage.Working:
                // Triggers the OperationCanceledException path in UpdateNowAsync, which deletes
                // the partial file and returns to WhatsNew.
                _work?.Cancel();
                break;
            case UpdateStage.Failed:
                OpenDownloadPage();
                break;
        }
    }

    /// <summary>Carries on although a game is running — for an update that works while the game is up (WaitWhileGamingAsync).</summary>
    private bool _goAnyway;

    [RelayCommand]
    private void UpdateAnyway()
    {
        // Repeated clicks are ignored; the flag lasts until the next UpdateNowAsync resets it.
        if (_goAnyway)
        {
            return;
        }

        _goAnyway = true;
        _log.Info("Update: carrying on although a game is running (Update anyway).");
        // Completes the wait in WaitWhileGamingAsync if one is running; with none running it only
        // sets the flag.
        _anyway?.TrySetResult();
    }

    [RelayCommand]
    private Task PrimaryActionAsync() => Stage switch
    {
        UpdateStage.WhatsNew or UpdateStage.Failed => UpdateNowAsync(),
        _ => Task.CompletedTask,
    };

    /// <summary>Downloads the offered version, puts it in place of this one and starts it; this copy then closes.
    /// Anything that goes wrong before the start leaves the running version as it was.</summary>
    private async Task UpdateNowAsync()
    {
        // Stops a second run while one is downloading, waiting or installing.
        if (Offer is not { } offer || Stage is UpdateStage.Working or UpdateStage.Restarting)
        {
            return;
        }

        var manifest = offer.Manifest;
        Error = null;
        Note = null;
        // A previous Update anyway doesn't carry into a new attempt.
        _goAnyway = false;
        Steps.Clear();
        var download = new UpdateStepRow { Text = Loc.T($"Downloading {offer.Version}") };
        var install = new UpdateStepRow { Text = Loc.T("Putting it in place") };
        var restart = new UpdateStepRow { Text = Loc.T($"Restarting {ProductInfo.Name}") };
        Steps.Add(download);
        Steps.Add(install);
        Steps.Add(restart);
        Stage = UpdateStage.Working;
        _log.Info($"Update: {RunningVersion} -> {offer.Version} started.");

        // A data folder someone else made could hold a planted file, so nothing is run from it.
        if (!_sources.DataFolderTrusted())
        {
            _log.Warn($"Update: the data folder isn't one {ProductInfo.Name} made, so nothing is downloaded into it.");
            Fail(download, Loc.T("Couldn't update here. Download the new version from the website instead. Nothing was changed."));
            return;
        }

        // Named by version inside the updates folder, which StartAsync clears on the next launch.
        var file = _paths.Updates.Append($"GarteVia-{offer.Version}.exe");
        // Disposed when the method returns; the finally below drops the field first so a late
        // Cancel can't reach it.
        using var work = _work = new CancellationTokenSource();
        try
        {
            download.State = "active";
            // Waiting for a game happens both before the download and again before installing.
            await WaitWhileGamingAsync(download, work.Token).ConfigureAwait(true);
            var started = _time.GetTimestamp();
            // At least 1 so the percentage never divides by zero.
            var total = Math.Max(1, manifest.Download.Bytes);
            var progress = new Progress<long>(done =>
            {
                download.Progress = Math.Min(100, 100.0 * done / total);
                // Elapsed time is floored at 1 ms. For example, 26,214,400 of 52,428,800 bytes
                // after 10 s gives 50%, 2,621,440 bytes a second, and "25.0 of 50.0 MB, about 10
                // seconds left".
                var perSecond = done / Math.Max(0.001, _time.GetElapsedTime(started).TotalSeconds);
                download.ProgressText = done <= 0 ? string.Empty
                    : Loc.T($"{Mb(done)} of {Mb(total)} MB, about {Seconds((total - done) / perSecond)} left");
            });
            await _sources.Downloader.DownloadAsync(manifest, file, progress, work.Token).ConfigureAwait(true);
            download.State = "done";
            download.Progress = -1;
            download.ProgressText = string.Empty;

            install.State = "active";
            // Running changes finish first, then the game check repeats, since a game may have
            // started during the download.
            await WaitForChangesAsync(install, work.Token).ConfigureAwait(true);
            await WaitWhileGamingAsync(install, work.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation can only come from these awaits, before anything is replaced, so the
            // screen goes back to the notes.
            _log.Info("Update: cancelled; nothing was changed.");
            TryDelete(file);
            Steps.Clear();
            Stage = UpdateStage.WhatsNew;
            return;
        }
        catch (Exception e) when (e is IOException or HttpRequestException or UnauthorizedAccessException or InvalidOperationException)
        {
            // These failures, including a waiting step's, are reported against the download row.
            _log.Warn($"Update: the download failed ({e.GetType().Name}: {e.Message}).");
            TryDelete(file);
            Fail(download, Loc.T($"Couldn't download {offer.Version}. Nothing was changed, and {RunningVersion} keeps working."));
            return;
        }
        finally
        {
            _work = null;
        }

        // From here on it can't be cancelled: the next step renames this copy.
        Stage = UpdateStage.Restarting;
        // Written before installing so the new copy's StartAsync sees UpdatedTo equal to its own
        // version and shows the success banner.
        _state.Update(s => s with { UpdatedFrom = RunningVersion, UpdatedTo = offer.Version });
        _host?.HideWindow();
        var result = await new UpdateInstaller(_sources.Files, _sources.Launcher, _log, _time)
            .InstallAsync(file, manifest, RunningVersion, Guid.NewGuid().ToString("N"), _sources.ExtraStartArgs, CancellationToken.None)
            .ConfigureAwait(true);
        // Only a started new copy lets this one exit; every other outcome shows the window again
        // and reports a failure.
        if (result.Outcome == UpdateInstallOutcome.Started)
        {
            install.State = "done";
            restart.State = "done";
            _host?.ExitForUpdate();
            return;
        }

        _host?.ShowWindow();
        // Clears the pair so the next launch doesn't report success; a put-back outcome records
        // the version, otherwise the earlier value stays.
        _state.Update(s => s with
        {
            UpdatedFrom = null,
            UpdatedTo = null,
            PutBackVersion = result.Outcome == UpdateInstallOutcome.PutBack ? offer.Version : s.PutBackVersion,
        });
        TryDelete(file);
        // A put-back failure marks the restart row, others the install row; the installer's
        // message is used when it has one.
        Fail(result.Outcome == UpdateInstallOutcome.PutBack ? restart : install, result.Message ?? Loc.T("The update didn't work. Details are in the log."));
    }

    private void Fail(UpdateStepRow step, string message)
    {
        // Setting Stage last turns on the Try again and Download page buttons and the log footer.
        step.State = "failed";
        step.Progress = -1;
        Note = null;
        Error = message;
        Stage = UpdateStage.Failed;
    }

    // The wait is the user's wish, not a timeout; "Update anyway" is the other way out.
    private async Task WaitWhileGamingAsync(UpdateStepRow step, CancellationToken cancellationToken)
    {
        // Returns at once after Update anyway or when nothing is paused.
        if (_goAnyway || _pause is not { IsPaused: true } pause)
        {
            return;
        }

        // The row shows as pending while waiting, then gets back its earlier state.
        var was = step.State;
        step.State = "pending";
        IsPausedForGame = true;
        _log.Info($"Update: waiting for {pause.Game ?? "the game"} to close.");

        // Stored in the field so UpdateAnyway can complete it; continuations run asynchronously so
        // completing it doesn't run this method inline.
        var anyway = _anyway = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        try
        {
            var resumed = pause.WhenResumedAsync(stop.Token);

            // When the pause ends first, awaiting it again rethrows its cancellation or error;
            // when Update anyway wins, the method simply continues.
            if (await Task.WhenAny(resumed, anyway.Task).ConfigureAwait(true) == resumed)
            {
                await resumed.ConfigureAwait(true);
            }
        }
        finally
        {
            // Cancels the linked token so the pause wait left running after Update anyway is
            // stopped.
            await stop.CancelAsync().ConfigureAwait(true);
            _anyway = null;
            IsPausedForGame = false;
            step.State = was;
        }
    }

    private TaskCompletionSource? _anyway;

    /// <summary>Waits out the change already in progress, so the update and the change don't overlap.</summary>
    private async Task WaitForChangesAsync(UpdateStepRow step, CancellationToken cancellationToken)
    {
        // Returns at once when no runner was given or it is idle.
        if (Changes is not { IsBusy: true } runner)
        {
            return;
        }

        var was = step.Text;
        step.Text = Loc.T("Waiting for the change in progress to finish");
        _log.Info("Update: waiting for the change in progress to finish.");

        // Completed by the handler below the first time the runner reports it is no longer busy.
        var idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        void Ended(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!runner.IsBusy)
            {
                idle.TrySetResult();
            }
        }

        runner.PropertyChanged += Ended;

        try
        {
            // Covers the change that ended between the read above and subscribing to its end.
            if (runner.IsBusy)
            {
                // Cancellation throws here and reaches UpdateNowAsync as a cancel, which returns
                // to the notes.
                await idle.Task.WaitAsync(cancellationToken).ConfigureAwait(true);
            }
        }
        finally
        {
            // Always unsubscribes and restores the row text, even when cancelled.
            runner.PropertyChanged -= Ended;
            step.Text = was;
        }
    }

    // === Files ===

    /// <summary>Clears old downloads.</summary>
    private void RemoveDownloads()
    {
        try
        {
            // The first file that can't be deleted ends the loop; the rest wait for a later
            // launch.
            foreach (var file in _sources.Files.FilesIn(_paths.Updates))
            {
                _sources.Files.Delete(file);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Info($"Update: an old download couldn't be removed yet ({e.Message}).");
        }
    }

    private void TryDelete(WinPath file)
    {
        try
        {
            // A missing file is skipped; delete failures are only logged, so cleanup never hides
            // the original error.
            if (_sources.Files.Exists(file))
            {
                _sources.Files.Delete(file);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Info($"Update: {file.Name} couldn't be deleted ({e.Message}).");
        }
    }

    // === Formatting ===

    private static string Mb(long bytes) => (bytes / 1.048576e6).ToString("0.0", CultureInfo.CurrentCulture);

    private static string Seconds(double seconds)
    {
        // Under a minute it rounds to at least 1 second, so 0.3 s reads "1 second"; from 60 s up
        // it rounds minutes upwards, so 90 s reads "2 min".
        var whole = (long)Math.Max(1, Math.Round(seconds));
        return seconds < 60
            ? Loc.T(whole, $"{whole} second", $"{whole} seconds")
            : Loc.T($"{(int)Math.Ceiling(seconds / 60)} min");
    }
}
