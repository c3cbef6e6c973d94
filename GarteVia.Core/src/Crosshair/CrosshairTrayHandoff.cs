namespace GarteVia.Core.Crosshair;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
///   The program-independent wire between the designer and the tray: the shared existence probes,
///   the crosshair-only launch flag, and the handoff with its settings merge.
/// </summary>
/// <remarks>
///   The handoff moves the <see cref="CrosshairSettings"/> file <em>verbatim</em>, wrapped only
///   to carry the base fingerprint.
/// </remarks>
public static class CrosshairTrayHandoff {
    /// <summary>
    ///   The launch flag that makes a crosshair-only app.
    /// </summary>
    public const string CrosshairFlag = "--crosshair";

    /// <summary>
    /// Local\ names are seen only within the same login session.
    /// </summary>
    public const string AppOpenName = @"Local\GarteVia.App.Open";
    public const string TrayCanHostName = @"Local\GarteVia.Tray.CanHostCrosshair";
    public const string CrosshairOnlyTrayName = @"Local\GarteVia.Tray.CrosshairOnly";

    /// <summary>The ceiling on a received handoff file, 4 MiB.</summary>
    public const int MaxFileBytes = 4 * 1024 * 1024;

    /// <summary>Where a crosshair launch goes.</summary>
    /// <param name="anotherWindowOpen">Another GUI app is running: that one owns the session.</param>
    /// <param name="capableTrayRunning">A tray answering <see cref="TrayCanHostName"/> is running.</param>
    public static CrosshairHandOff HandOff(bool anotherWindowOpen, bool capableTrayRunning)
        => anotherWindowOpen ? CrosshairHandOff.LeaveToWindow
         : capableTrayRunning ? CrosshairHandOff.LeaveToTray
         : CrosshairHandOff.StartCrosshairCopy;

    /// <summary>
    ///   The base file's fingerprint — an uppercase-hex SHA-256 of the <em>exact bytes</em>,
    ///   nothing normalized.
    /// </summary>
    public static string Fingerprint(ReadOnlySpan<byte> settings) => Convert.ToHexString(SHA256.HashData(settings));

    /// <summary>
    ///   Wraps the settings file's exact bytes for the wire, as
    ///   <c>{"base":"…","settings":…}</c>, where the settings carry the file's own bytes unchanged.
    /// </summary>
    public static byte[] Wrap(string fingerprint, ReadOnlySpan<byte> settings) {
        ArgumentNullException.ThrowIfNull(fingerprint);
        // The fingerprint goes in with no JSON escaping; output of Fingerprint is plain hex and
        // never needs it.
        var head = Encoding.UTF8.GetBytes($"{{\"base\":\"{fingerprint}\",\"settings\":");
        var file = new byte[head.Length + settings.Length + 1];
        head.CopyTo(file, 0);
        settings.CopyTo(file.AsSpan(head.Length));
        // The closing brace makes the wrapper an object only if the settings bytes are a whole
        // JSON value themselves.
        file[^1] = (byte)'}';
        return file;
    }

    /// <summary>Reads the wrapped file back. <c>false</c> for anything that is not a handoff — including the raw settings file.</summary>
    public static bool TryUnwrap(byte[]? file, out string fingerprint, out byte[] settings) {
        fingerprint = string.Empty;
        settings = [];
        // Size first: length counts the bytes received, not any length field inside them.
        if (file == null || file.Length > MaxFileBytes) return false;

        try {
            using var doc = JsonDocument.Parse(file);
            // A raw settings file has no string "base" next to an object "settings", so it is
            // rejected here and not read as a handoff.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("base", out var b) || b.ValueKind != JsonValueKind.String
                || !doc.RootElement.TryGetProperty("settings", out var s) || s.ValueKind != JsonValueKind.Object)
                return false;
            fingerprint = b.GetString()!;
            // Taken from the parsed raw text, so these bytes may differ from the ones first
            // wrapped, and their fingerprint need not match the one carried.
            settings = Encoding.UTF8.GetBytes(s.GetRawText());
            return true;
        } catch (JsonException) {
            // Bad JSON means false, never an exception; both out values stay empty.
            return false;
        }
    }

    /// <summary>
    ///   The settings the host writes back for the app, or <c>null</c> when the tray changed
    ///   nothing. The tray's selection is folded in only when <em>its</em> design still matches
    ///   the selected one — a tray that changed nothing must not rename a crosshair the app
    ///   selected. A selection absent from both lists is left alone.
    /// </summary>
    public static CrosshairSettings? Merge(CrosshairSettings app, CrosshairSettings tray) {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(tray);
        var s = app;

        // A built-in wins over a saved design of the same id.
        CrosshairDesign? Resolve(string? id) => id == null ? null
            : CrosshairPresets.Find(id)?.Design
              ?? app.Saved.FirstOrDefault(sa => sa.Id == id)?.Design;

        // Folded in only when the tray still shows the design its selection names, and only when
        // that differs from what the app already has in selection or design.
        if (Resolve(tray.Selected) is { } chosen
            && tray.Design.Clamped() == chosen.Clamped()
            && (tray.Selected != app.Selected || app.Design.Clamped() != chosen.Clamped()))
            s = s with { Selected = tray.Selected, Design = chosen.Clamped(), Editing = tray.Selected };

        // Offsets are written only when the clamped values differ from the app's.
        var ox = Math.Clamp(tray.OffsetX, -CrosshairSettings.MaxOffset, CrosshairSettings.MaxOffset);
        var oy = Math.Clamp(tray.OffsetY, -CrosshairSettings.MaxOffset, CrosshairSettings.MaxOffset);
        // Compares the clamped values with the app's unclamped ones, so an app offset outside
        // -50..50 is always overwritten by its clamped value.
        if (ox != app.OffsetX || oy != app.OffsetY) s = s with { OffsetX = ox, OffsetY = oy };

        // Only names a built-in or a saved design still holds.
        var recent = tray.Recent.Where(id => Resolve(id) != null).Distinct(StringComparer.Ordinal)
            .Take(CrosshairSettings.MaxRecent).ToList();
        // Compared in order, so a recent list that was merely reordered still counts as a change.
        if (!recent.SequenceEqual(app.Recent, StringComparer.Ordinal)) s = s with { Recent = recent };

        // The override program name, normalized.
        var over = CrosshairSettings.ProgramNameOrNull(tray.OverrideFor);
        // Ordinal comparison, so a name that differs only in case is still written back.
        if (!string.Equals(over, app.OverrideFor, StringComparison.Ordinal))
            s = s with { OverrideFor = over };

        // Each step above makes a new record only when a value differs, so reference equality
        // tells whether anything changed; the fallback to null depends on that.
        return ReferenceEquals(s, app) ? null : s;
    }
}
