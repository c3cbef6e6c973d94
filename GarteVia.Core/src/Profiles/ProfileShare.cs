using System.IO.Compression;
using System.Text.Json;
using GarteVia.Core.Localization;

namespace GarteVia.Core.Profiles;

/// <summary>
/// Shares a profile by code. A code is one string that holds a whole profile, so a
/// friend can run the same set without a cloud account.
///
/// A code is the prefix, then URL-safe base64 of a small deflated JSON block. The block
/// holds the name, the tweak ids, and the options for those ids.
/// </summary>
public static partial class ProfileShare
{
    public const string Prefix = "CTP1-";

    public const int MaxCodeLength = 12_000;

    // The cap on what a code may open to, so a short code cannot unpack to something huge.
    public const int MaxJsonBytes = 64 * 1024;

    public const int MaxTweaks = 300;

    private const int MaxIdLength = 80;

    private const int MaxOptionLength = 200;

    public static string ToCode(CustomProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var payload = new Dictionary<string, object?>
        {
            ["n"] = profile.Name,
            ["t"] = profile.TweakIds,

            // Only the choices for a tweak the code carries. A choice for any other id is dropped.
            ["o"] = profile.Options is { Count: > 0 }
                ? profile.Options
                    .Where(p => profile.TweakIds.Contains(p.Key, StringComparer.Ordinal))
                    .ToDictionary(p => p.Key, p => p.Value)
                : null,
        };

        var raw = JsonSerializer.SerializeToUtf8Bytes(payload);
        using var packed = new MemoryStream();
        // The deflate stream must be closed before ToArray so its final block is written.
        // leaveOpen keeps packed readable after that.
        using (var deflate = new DeflateStream(packed, CompressionLevel.SmallestSize, leaveOpen: true))
        {
            deflate.Write(raw);
        }
        // This swaps '+' and '/' for '-' and '_' and drops '=' padding so the code stays URL-safe.
        // Unpack reverses both steps.
        return Prefix + Convert.ToBase64String(packed.ToArray())
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Reads a code that a person typed or pasted in, with any line breaks and spaces.
    /// <paramref name="error"/> is set, and the result is null, when the code is the wrong
    /// kind of thing, is damaged, or is over the limits.
    /// </summary>
    public static SharedProfile? Read(string? code, out string? error)
    {
        // All whitespace is stripped first, so a code wrapped over lines or pasted with spaces
        // still reads.
        var text = new string((code ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray());
        error = null;
        if (text.Length == 0) { error = Loc.T("Paste a profile code first."); return null; }
        // The length cap is checked before any decoding, so an oversized paste is rejected without
        // unpacking.
        if (!text.StartsWith(Prefix, StringComparison.Ordinal) || text.Length > MaxCodeLength)
        {
            error = Loc.T("That isn't a Fernwood profile code. A code starts with CTP1- and is copied with Copy code on Profiles.");
            return null;
        }

        // Unpack gets only the body after the prefix.
        var json = Unpack(text[Prefix.Length..]);
        var profile = json is null ? null : Parse(json);
        if (profile is null)
        {
            error = Loc.T("That profile code is damaged or incomplete. Ask for it to be copied again, all of it.");
            return null;
        }
        return profile;
    }

    private static byte[]? Unpack(string body)
    {
        var base64 = body.Replace('-', '+').Replace('_', '/');
        // This restores the dropped padding. A body of 10 characters gets 2 '=' to reach 12, and
        // one of 12 gets none.
        base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');

        // Decoded bytes never outnumber base64 characters, so this buffer always fits.
        var packed = new byte[base64.Length];
        if (!Convert.TryFromBase64String(base64, packed, out var used)) return null;

        try
        {
            using var deflate = new DeflateStream(new MemoryStream(packed, 0, used), CompressionMode.Decompress);
            var buffer = new byte[MaxJsonBytes + 1];
            var total = 0;
            int read;
            // Reading stops at MaxJsonBytes + 1 bytes, so a small code that inflates hugely never
            // reads past the cap.
            while (total < buffer.Length && (read = deflate.Read(buffer, total, buffer.Length - total)) > 0)
                total += read;

            // One byte over the cap is how this sees that the sender exceeded it.
            return total is 0 or > MaxJsonBytes ? null : buffer[..total];
        }
        catch (InvalidDataException)
        {
            // Corrupt deflate data ends up as the same damaged-code error as bad base64.
            return null;
        }
    }
}
