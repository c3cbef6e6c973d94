/*
 * Defines the update manifest record and its JSON shape: product, version string, issue time,
 * minimum supported version, release notes and one download entry. The version string stays as
 * text and is parsed into an AppVersion only when it is compared.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarteVia.Core.Updates;

/// <summary>
/// The JSON document that crypto/update-public.ps1 signs.
/// 撤回しても旧ビルドはここを読めないので、安全側で拒否したいときは
/// <see cref="Format"/> を1つ上げるのではなく <see cref="MinimumSupported"/> を使う。
/// それはこの版を飛ばして入った利用者にも必ず指示できる。
/// </summary>
public sealed record UpdateManifest
{
    public const int CurrentFormat = 1;
    public const string ProductName = "GarteVia";

    public int Format { get; init; }
    public string Product { get; init; } = string.Empty;

    /// <summary>バージョン番号の文字列。比較は <see cref="AppVersion"/> に渡して行う。</summary>
    public string Version { get; init; } = string.Empty;

    public DateTimeOffset Issued { get; init; }

    /// <summary>これより古い利用者はここから更新できない。</summary>
    public string MinimumSupported { get; init; } = string.Empty;
    public string? MinimumSupportedReason { get; init; }

    public string Summary { get; init; } = string.Empty;
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
    public string? NotesUrl { get; init; }

    public UpdateDownload Download { get; init; } = new(string.Empty, string.Empty, 0);

    /// <summary>
    /// This is excluded from JSON and is recomputed by parsing Version on each access rather than
    /// stored.
    /// </summary>
    [JsonIgnore]
    public AppVersion AppVersion => AppVersion.Parse(Version);

    /// <summary>
    /// These are strict reading options. Property names must match camelCase exactly, trailing
    /// commas are rejected, and nesting deeper than eight levels fails.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy        = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = false,
        AllowTrailingCommas         = false,
        MaxDepth                    = 8
    };
}
