using System.Text.RegularExpressions;

namespace GarteVia.Core.Cli;

/// <summary>
/// Masks identifiers in any text destined to be read by someone else. The account SIDs are
/// stable per machine, and device instance ids embed the serial path
/// (VID_xxxx&amp;PID_xxxx&amp;MI_xx&amp;COL01\serial&amp;1&amp;...). Hardware names, device
/// classifications and driver versions stay visible.
/// </summary>
public static partial class PrivacyRedactor
{
    public const string MaskedSid = "<account-id-redacted>";

    /// <summary>
    /// Text with no match comes back unchanged.
    /// </summary>
    public static string Scrub(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var sidPass = UserSid().Replace(text, MaskedSid);
        // Runs after the SID pass and keeps the bus and hardware-id segment ($1), dropping
        // everything after the next backslash, so USB\VID_1234&PID_5678\ABC123 becomes
        // USB\VID_1234&PID_5678\<instance>.
        return DeviceInstance().Replace(sidPass, @"$1\<instance>");
    }

    /// <summary>Where redactable identifiers are in the text, for the on-screen warning.</summary>
    public static IReadOnlyList<string> Locate(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var found = new List<string>();
        // Splits on '\n' only, so with CRLF text each line keeps its trailing '\r', and the
        // 1-based numbers still match what an editor shows.
        var lines = text.Split('\n');
        for (var i = 0; i < lines.Length; i++)
            if (UserSid().IsMatch(lines[i]))
            {
                // Names the JSON key only when the key opens the line; otherwise only the line
                // number is reported.
                var field = JsonField().Match(lines[i]);
                found.Add(field.Success ? $"line {i + 1}, field \"{field.Groups[1].Value}\"" : $"line {i + 1}");
            }
        return found;
    }

    // field names are capped in length
    [GeneratedRegex(@"^\s*""([A-Za-z0-9_]{1,40})""\s*:", RegexOptions.CultureInvariant)]
    private static partial Regex JsonField();

    // USB / HID / Bluetooth / SWD / USBSTOR instance ids embed the device serial number
    [GeneratedRegex(@"\b((?:USB|HID|BTHENUM|BTHLEDEVICE|SWD|USBSTOR)\\[^\\\s""']+)\\[^\s""',)\]]+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DeviceInstance();

    // local user accounts only. The service and system SIDs (S-1-5-80-..., S-1-5-18) identify
    // software and Windows itself, not the user, and keep settings reads debuggable
    [GeneratedRegex(@"S-1-(5-21|12-1)(-\d+)+", RegexOptions.CultureInvariant)]
    private static partial Regex UserSid();
}
