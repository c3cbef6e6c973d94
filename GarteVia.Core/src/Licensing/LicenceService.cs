using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Engine;
using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Licensing;

/// <summary>
/// The licence: activates and removes keys, knows whether the plan is active, and serves as the
/// <see cref="IFeatureGate"/>.
///
/// A build run from source has no trusted keys in it, and is a <em>developer build</em>: it runs as
/// Free and refuses to activate keys.
/// </summary>
public sealed class LicenceService : ILicenceService, IFeatureGate
{
    private readonly IAppDataStore _store;
    private readonly AppPaths _paths;
    private readonly LicenceVerifier _verifier;
    private readonly TimeProvider _time;
    private readonly IEngineLog _log;
    private readonly bool _developerBuild;
    private TweakTier? _preview;

    /// <summary>Whether a build run from source unlocks every feature without being asked.</summary>
    public const bool DeveloperBuildUnlocksEverything = false;

    /// <summary>Loads the stored licence and keeps it up to date from then on.</summary>
    public LicenceService(IAppDataStore store, AppPaths paths,
        IReadOnlyList<TrustedKey> trusted, IReadOnlyCollection<string> revoked,
        TimeProvider time, int appMajorVersion, IEngineLog? log = null)
    {
        ArgumentNullException.ThrowIfNull(trusted);
        _store = store;
        _paths = paths;
        _time = time;
        _log = log ?? NullEngineLog.Instance;
        // No trusted keys means a developer build; Load and Activate both check this flag before
        // touching the store or the verifier.
        _developerBuild = trusted.Count == 0;
        _verifier = new LicenceVerifier(trusted, revoked, time, appMajorVersion);
        // Load reads _verifier and _developerBuild, so both must be set before this line.
        State = Load();
    }

    /// <summary>The keys and revocation list this build was released with.</summary>
    public static LicenceService ForThisBuild(IAppDataStore store, AppPaths paths, TimeProvider time, IEngineLog? log = null)
        => new(store, paths,
            TrustedLicenceKeys.Load(), RevokedLicences.Load(),
            time, int.Parse(ProductInfo.Version.Split('.')[0], CultureInfo.InvariantCulture), log);

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <inheritdoc />
    public LicenceState State { get; private set; }

    /// <summary>
    /// Developer-build only: the plan being previewed (<c>null</c> = everything unlocked). It changes
    /// nothing on disk and is gone after a restart. Raises <see cref="Changed"/>.
    /// </summary>
    public TweakTier? Preview
    {
        get => _preview;
        set
        {
            // Outside a developer build, or when the value doesn't change, nothing is set and
            // Changed isn't raised.
            if (State.Status != LicenceStatus.DeveloperBuild || _preview == value)
            {
                return;
            }
            _preview = value;
            _log.Info($"Developer build: previewing {value?.ToString() ?? "everything unlocked"}.");
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <inheritdoc />
    public TweakTier Tier => State.Status == LicenceStatus.DeveloperBuild ? TweakTier.Free
        : State.Status == LicenceStatus.Active ? State.Tier
        : TweakTier.Free;

    /// <summary>
    /// Checks a key against <paramref name="email"/> and stores it for next time. Nothing is stored
    /// unless it verifies. A key that ends isn't taken over an active plan of at least its tier that
    /// never ends, so a plan you already paid for can't be lost.
    /// </summary>
    public LicenceVerification Activate(string key, string email)
    {
        // Refused before verifying, so a developer build never writes a licence file.
        if (_developerBuild)
        {
            return new LicenceVerification(LicenceCheck.DeveloperBuild, null, Loc.T("This is a developer build: licence keys can't be activated in it."));
        }
        var result = _verifier.Verify(key, email);
        if (!result.IsValid)
        {
            _log.Info($"Licence activation refused: {result.Result}.");
            return result;
        }

        // IsValid guarantees a payload here; every Valid result is built with one.
        var payload = result.Payload!;
        // A key that ends doesn't replace a plan of at least the same tier that never ends.
        if (payload.Expires is not null && State is { Status: LicenceStatus.Active, Expires: null } current
            && current.Tier >= payload.Tier)
        {
            _log.Info($"Licence activation skipped: {current.Tier} for good is already active, the new key ends.");
            // Reported as Valid so the caller treats it as success, but nothing is written and
            // State is left as it is.
            return new LicenceVerification(LicenceCheck.Valid, payload,
                Loc.T($"You already have {current.Tier} for good, so this key (it ends on {payload.Expires:yyyy-MM-dd}) isn't needed. Your licence is unchanged."));
        }

        // Only the canonical key text and a masked email are stored. Tier, expiry and version
        // cover are read back from the key on every Load, so this file can't widen a plan.
        var stored = new JsonObject
        {
            ["schema"] = 1,
            ["key"] = LicenceFormat.ToText(LicenceFormat.FromText(key)),
            ["emailMasked"] = LicenceFormat.MaskEmail(email),
            ["licenceId"] = payload.LicenceIdText,
            ["activatedUtc"] = _time.GetUtcNow().ToString("O", CultureInfo.InvariantCulture),
        };
        // The tier and dates live in the key itself.
        _store.WriteAllBytesAtomic(_paths.Licence,
            JsonSerializer.SerializeToUtf8Bytes(stored, new JsonSerializerOptions { WriteIndented = true }));

        // The same message text the verifier returned is kept, so the UI shows what Verify said.
        State = new LicenceState(LicenceStatus.Active, payload.LicenceIdText, LicenceFormat.MaskEmail(email),
            result.Message, payload.Tier, payload.Expires);
        _log.Info($"Plan: {payload.Tier} (licence {payload.LicenceIdText}) activated"
            + (payload.Expires is { } exp ? $", until the end of {exp:yyyy-MM-dd} UTC" : "") + ".");
        // Raised only after the file is written and State is replaced, so handlers see the new
        // plan.
        Changed?.Invoke(this, EventArgs.Empty);
        return result;
    }

    /// <inheritdoc />
    public void Refresh()
    {
        var current = Load();
        // The record's value equality means Changed is raised only when something actually
        // differs.
        if (current != State)
        {
            State = current;
            _log.Info($"Plan: {Tier} after checking the licence again ({current.Status}).");
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>How long is left on a licence that ends, from now (<c>null</c> if the plan never ends).</summary>
    public TimeSpan? TimeLeft => State is { Status: LicenceStatus.Active, EndsAt: { } ends }
        ? ends - _time.GetUtcNow() is var left && left > TimeSpan.Zero ? left : TimeSpan.Zero
        : null;

    /// <inheritdoc />
    public void Remove()
    {
        // Only a licence file that is there gets overwritten.
        if (_store.Exists(_paths.Licence))
        {
            // The file is written with no "key", so the next Load returns NotActivated.
            _store.WriteAllBytesAtomic(_paths.Licence, """{"schema":1}"""u8.ToArray());
        }
        // Reloading rather than setting NotActivated directly keeps a developer build reporting
        // DeveloperBuild.
        State = Load();
        _log.Info("Licence removed from this PC.");
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private LicenceState Load()
    {
        if (_developerBuild)
        {
            return new LicenceState(LicenceStatus.DeveloperBuild, null, null,
                Loc.T("Developer build: licence keys can't be activated."));
        }
        var raw = _store.ReadAllBytes(_paths.Licence);
        if (raw is null)
        {
            // No file (ReadAllBytes gave null) counts as never activated, not as an error.
            return NotActivated;
        }
        try
        {
            var node = JsonNode.Parse(raw);
            var key = node?["key"]?.GetValue<string>();
            if (key is null)
            {
                return NotActivated;
            }
            // Recheck skips the email step, because only a masked email is kept on disk.
            var recheck = _verifier.Recheck(key);
            var masked = node!["emailMasked"]?.GetValue<string>();
            if (!recheck.IsValid)
            {
                _log.Warn($"Stored licence no longer valid: {recheck.Result}.");
                // An expired key still tells which plan it was, so the Upgrade screen can name it
                // instead of a generic "Free".
                return recheck is { Result: LicenceCheck.Expired, Payload: { } expired }
                    ? new LicenceState(LicenceStatus.Expired, expired.LicenceIdText, masked, recheck.Message,
                        TweakTier.Free, expired.Expires, expired.Tier)
                    : new LicenceState(LicenceStatus.Invalid, recheck.Payload?.LicenceIdText, masked, recheck.Message);
            }
            return new LicenceState(LicenceStatus.Active, recheck.Payload!.LicenceIdText, masked, recheck.Message,
                recheck.Payload.Tier, recheck.Payload.Expires);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            _log.Warn("licence.json couldn't be read; running as Free. Enter the key again on the Upgrade screen or in Settings.");
            return new LicenceState(LicenceStatus.Invalid, null, null,
                Loc.T("The saved licence couldn't be read. Enter your key again."));
        }
    }

    /// <summary>
    /// The stored key text exactly as it's written, while the licence is active (<c>null</c> otherwise
    /// or when there's no licence on this PC).
    /// </summary>
    public string? KeyForServer()
    {
        // A licence that is on disk but Invalid or expired is never handed out.
        if (State.Status != LicenceStatus.Active || _store.ReadAllBytes(_paths.Licence) is not { } raw)
        {
            return null;
        }
        try { return JsonNode.Parse(raw)?["key"]?.GetValue<string>(); }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) { return null; }
    }

    /// <summary>
    /// A property, so each call builds a new state with a message translated in the current
    /// language.
    /// </summary>
    private static LicenceState NotActivated => new(LicenceStatus.NotActivated, null, null, Loc.T("No licence activated."));
}
