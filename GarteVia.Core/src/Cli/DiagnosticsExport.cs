using System.Text.Json;
using System.Text.Json.Serialization;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Cli;

/// <summary>
/// Builds the bounded diagnostics bundle the issue template asks users to attach:
/// nothing personal, nothing destructive, every byte
/// redacted through <see cref="PrivacyRedactor"/> before it leaves this method.
///
/// The packaging (zip) lives in the platform UI shell; this returns relative path → UTF-8 content.
/// </summary>
public static class DiagnosticsExport
{
    public const string Redacted = "(redacted)";
    public const string MaskedHeader = "Account IDs masked in:";

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <param name="networkSnapshotJson">A caller-owned network snapshot to include verbatim (already redacted), or null.</param>
    /// <param name="powerSchemes">The display name and <b>nothing about this PC</b> for each Windows power
    /// scheme; a null list omits the file.</param>
    public static IReadOnlyDictionary<string, string> Build(
        SystemFacts facts,
        IReadOnlyList<ITweak> tweaks,
        string? networkSnapshotJson,
        IReadOnlyList<PowerSchemeInfo>? powerSchemes)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // Facts are redacted before the scan is built, so scan.txt and scan.json are made from
        // redacted names and SIDs.
        var redactedFacts = Redact(facts);
        var info = SystemInfoBuilder.Build(redactedFacts);

        var files = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["scan.txt"] = ScanReport.Text(info, tweaks, ignoreServerGate: false),
            ["scan.json"] = ScanReport.Json(info, tweaks, ignoreServerGate: false),
            ["facts.json"] = JsonSerializer.Serialize(redactedFacts, Options),
        };
        // The snapshot is stored as given; only the final scrub below passes over it.
        if (networkSnapshotJson is not null)
            files["network-snapshot.json"] = networkSnapshotJson;
        if (powerSchemes is not null)
            files["power-schemes.json"] = JsonSerializer.Serialize(powerSchemes, Options);

        // Account IDs are located in the files before the manifest exists, so the manifest lists
        // only files with data, never itself.
        var masked = files
            .SelectMany(f => PrivacyRedactor.Locate(f.Value).Select(where => $"  {f.Key}: {where}"))
            .ToList();

        var manifest = new List<string>
        {
            $"{ProductInfo.Name} {ProductInfo.Version} diagnostics export",
            "Read-only snapshot. Nothing on this PC was changed and nothing was sent anywhere.",
            "Removed: user names and account IDs (SIDs); any account ID found anywhere is masked as <account-id-redacted>.",
            "Never collected: serial numbers, hardware IDs, network addresses, personal files.",
            string.Empty, "Files:",
        };
        manifest.AddRange(files.Keys.Order(StringComparer.Ordinal).Select(f => $"  {f}"));
        // MANIFEST.txt is added by hand because it is not yet in the dictionary when the file list
        // is read.
        manifest.Add("  MANIFEST.txt");
        if (masked.Count != 0)
            manifest.AddRange([string.Empty, MaskedHeader, .. masked]);
        files["MANIFEST.txt"] = string.Join(Environment.NewLine, manifest) + Environment.NewLine;

        // Every byte leaves via this one return value — scrub it again here so the guarantee isn't the
        // caller's to remember.
        return files.ToDictionary(f => f.Key, f => PrivacyRedactor.Scrub(f.Value), StringComparer.Ordinal);
    }

    /// <summary>Removes user names and unique machine/account identifiers (SIDs) from a copy of the facts.</summary>
    public static SystemFacts Redact(SystemFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        var s = facts.Session;
        // Both SIDs must be present and differ, ignoring case, before the interactive SID is
        // marked as a different account.
        var otherAccount = s.ProcessUserSid is not null && s.InteractiveUserSid is not null &&
                           !string.Equals(s.ProcessUserSid, s.InteractiveUserSid, StringComparison.OrdinalIgnoreCase);
        return facts with
        {
            Session = s with
            {
                ProcessUserSid = s.ProcessUserSid is null ? null : Redacted,
                InteractiveUserSid = s.InteractiveUserSid is null ? null : otherAccount ? $"{Redacted}-other" : Redacted,
                ProcessUserName = SandboxOrRedacted(s.ProcessUserName),
                InteractiveUserName = SandboxOrRedacted(s.InteractiveUserName),
            },
        };
    }

    /// <summary>The one built-in Windows account name is kept (it is every Sandbox user's name); anyone
    /// else's name is removed.</summary>
    private static string? SandboxOrRedacted(string? name) =>
        name is null ? null : string.Equals(name, "WDAGUtilityAccount", StringComparison.OrdinalIgnoreCase) ? name : Redacted;
}
