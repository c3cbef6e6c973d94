/*
 * Collects a fresh list of the frame-rate limits now in effect on the machine. The sources are the
 * main monitor's refresh rate, the NVIDIA driver's Max Frame Rate and V-Sync settings, Fortnite's
 * and CS2's config files, and the settings files of the supported games. Read checks its inputs,
 * then calls the helpers in a fixed order, each appending ActiveCap entries to one shared list, so
 * the result follows that order. Missing sources are skipped, but an unreadable NVIDIA driver or a
 * CS2 autoexec.cfg without fps_max still produces an explanatory entry. Numeric caps are parsed as
 * invariant-culture doubles and rounded to whole FPS.
 */
using System.Globalization;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Games;

public static class ActiveCaps
{
    /// <summary>Everything on this PC that already caps or limits FPS, read fresh each time.</summary>
    public static IReadOnlyList<ActiveCap> Read(IMachineReader machine, SystemInfo system)
    {
        ArgumentNullException.ThrowIfNull(machine);
        ArgumentNullException.ThrowIfNull(system);
        var list = new List<ActiveCap>();

        // Only the first monitor flagged as main is reported; with none, no monitor entry is
        // added.
        var main = machine.Displays.Monitors().FirstOrDefault(m => m.IsMain);
        if (main is not null)
        {
            list.Add(new ActiveCap(Loc.T("Main monitor"), main.RefreshText,
                Loc.T("With V-Sync on (in the game or forced by the driver), FPS stops at the refresh rate."), false,
                null, false));
        }

        // The order of these calls fixes the order of entries in the returned list.
        AddNvidia(machine, system, list);
        AddFortnite(machine, system, list);
        AddCs2(machine, list);
        AddGameFiles(machine, system, list);
        return list;
    }

    /// <summary>Frame-cap and V-Sync readings for the supported games' settings files.</summary>
    private static void AddGameFiles(IMachineReader machine, SystemInfo system, List<ActiveCap> list)
    {
        foreach (var game in GameFileGames.All)
        {
            var paths = game.FilesOn(machine, system);
            // A null or empty path list means the game isn't found, so the game is skipped.
            if (paths is null || paths.Count < 1) continue;
            // Only the first returned file is read, even when several are found.
            var path = paths[0];
            var bytes = machine.GameFiles.ReadAllBytes(path);
            if (bytes is null) continue;

            var cap = game.Settings.FirstOrDefault(s => s.IsFrameCap);
            if (cap is not null)
            {
                var text = GameFileSettings.Current(game, cap, bytes);
                // Rounding maps a stored "59.6" to 60; text that doesn't parse leaves n null,
                // which is shown as "Not set".
                int? n = text is not null && double.TryParse(text.Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var d)
                    ? (int)Math.Round(d) : null;
                list.Add(new ActiveCap(game.Name + " (" + path.Name + ")",
                    n is { } v ? FrameCap.Text(v) : Loc.T("Not set"), null, n is > 0, n > 0 ? n : null, false));
            }
            var vsync = game.Find("vsync");
            if (vsync is not null)
            {
                var v = GameFileSettings.Current(game, vsync, bytes)?.Trim().Trim('"');
                // Quotes are stripped first, so "0" and 0 both count as off; any other value is
                // reported as V-Sync on.
                if (v is not null && v != "0")
                    list.Add(new ActiveCap(Loc.T($"{game.Name} V-Sync ({path.Name})"), Loc.T("On"),
                        Loc.T("FPS stops at your refresh rate in this game."), true, null, true));
            }
        }
    }

    private static void AddNvidia(IMachineReader machine, SystemInfo system, List<ActiveCap> list)
    {
        // Systems without an NVIDIA GPU get no driver entries at all.
        if (!system.Gpus.Any(g => g.Vendor == GpuVendor.Nvidia)) return;
        if (machine.Nvidia.Unavailable is { } why)
        {
            list.Add(new ActiveCap(Loc.T("NVIDIA driver settings"), Loc.T("Can't be read"), why, false, null, false));
            return;
        }

        try
        {
            var maxFrameRate = machine.Nvidia.Read(DrsTarget.Global, NvidiaSettingIds.MaxFrameRate);
            // A setting not stored at this level, or stored without a value, is treated as 0,
            // which NvidiaCapText shows as "Off".
            var fps = maxFrameRate.SetHere ? maxFrameRate.Value ?? 0u : 0u;
            list.Add(new ActiveCap(Loc.T("NVIDIA Max Frame Rate (Global)"), NvidiaCapText(fps), null, fps != 0, fps == 0 ? null : (int)fps, false));

            // Global rows are excluded here because the global value was already reported above.
            foreach (var u in machine.Nvidia.UserSettings(NvidiaSettingIds.MaxFrameRate).Where(u => !u.IsGlobal))
            {
                // A profile with no programs is named by its profile name; otherwise up to three
                // program file names are listed, such as "a.exe, b.exe, c.exe".
                var who = u.Programs.Count == 0 ? u.ProfileName : string.Join(", ", u.Programs.Take(3).Select(DrsTarget.FileNameOf));
                list.Add(new ActiveCap(Loc.T($"NVIDIA Max Frame Rate ({u.ProfileName})"), NvidiaCapText(u.Value),
                    Loc.T($"Applies to {who}."), u.Value != 0, u.Value == 0 ? null : (int)u.Value, false));
            }

            var vsync = machine.Nvidia.Read(DrsTarget.Global, NvidiaSettingIds.VerticalSync);
            // Only values that VerticalSyncCaps accepts are reported, so a V-Sync setting that
            // doesn't limit FPS adds nothing.
            if (vsync.SetHere && vsync.Value is { } gv && NvidiaSettingIds.VerticalSyncCaps(gv))
                list.Add(new ActiveCap(Loc.T("NVIDIA Vertical sync (Global)"), VsyncText(gv),
                    Loc.T("FPS stops at your refresh rate in every game."), true, null, true));

            foreach (var u in machine.Nvidia.UserSettings(NvidiaSettingIds.VerticalSync).Where(u => !u.IsGlobal && NvidiaSettingIds.VerticalSyncCaps(u.Value)))
            {
                var who = u.Programs.Count == 0 ? u.ProfileName : string.Join(", ", u.Programs.Take(3).Select(DrsTarget.FileNameOf));
                list.Add(new ActiveCap(Loc.T($"NVIDIA Vertical sync ({u.ProfileName})"), VsyncText(u.Value),
                    Loc.T($"FPS stops at your refresh rate in {who}."), true, null, true));
            }
        }
        catch (InvalidOperationException e)
        {
            // Entries added before the exception stay in the list, and this one is appended after
            // them.
            list.Add(new ActiveCap(Loc.T("NVIDIA driver settings"), Loc.T("Couldn't be read"), e.Message, false, null, false));
        }
    }

    private static void AddFortnite(IMachineReader machine, SystemInfo system, List<ActiveCap> list)
    {
        // The file belongs to the interactive user, so it is skipped when the session user doesn't
        // match that user.
        if (system.Session.UserMismatch || Fortnite.SettingsFile(machine.GameFiles.InteractiveUser) is not { } path)
            return;
        var bytes = machine.GameFiles.ReadAllBytes(path);
        if (bytes is null) return;

        var doc = IniDocument.Parse(bytes);
        // A value such as "120.000000" becomes 120; a missing or unparseable key gives null and
        // "Not set".
        int? limit = doc.Get(Fortnite.Section, "FrameRateLimit") is { } v
            && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? (int)Math.Round(d) : null;
        list.Add(new ActiveCap("Fortnite (GameUserSettings.ini)", limit is { } n ? FrameCap.Text(n) : Loc.T("Not set"),
            null, limit is > 0, limit > 0 ? limit : null, false));

        // Only "True" (any case, surrounding whitespace ignored) counts as on; a missing key or
        // any other value adds no entry.
        if (string.Equals(doc.Get(Fortnite.Section, "bUseVSync")?.Trim(), "True", StringComparison.OrdinalIgnoreCase))
            list.Add(new ActiveCap(Loc.T("Fortnite V-Sync (GameUserSettings.ini)"), Loc.T("On"),
                Loc.T("FPS stops at your refresh rate in this game."), true, null, true));
    }

    private static void AddCs2(IMachineReader machine, List<ActiveCap> list)
    {
        if (CounterStrike2.AutoexecFile(machine) is not { } path) return;
        var bytes = machine.GameFiles.ReadAllBytes(path);
        // An unreadable file and a missing fps_max key both end up as null and produce the "Not
        // set" entry.
        var value = bytes is null ? null : CfgDocument.Parse(bytes).Get("fps_max");
        int? n = value is not null && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            ? (int)Math.Round(d) : null;
        list.Add(value is null
            ? new ActiveCap("CS2 (autoexec.cfg)", Loc.T("Not set"), Loc.T("CS2's own fps_max applies (400 unless you changed it in the game)."), false, null, false)
            : new ActiveCap("CS2 (autoexec.cfg)", n is { } v ? FrameCap.Text(v) : value, CounterStrike2.LaunchOptionNote, n is > 0, n > 0 ? n : null, false));
    }

    /// <summary>
    /// Force-on gets its own wording; every other value uses the driver handler's text for the
    /// setting.
    /// </summary>
    private static string VsyncText(uint value) =>
        value == NvidiaSettingIds.VerticalSyncForceOn ? Loc.T("Forced on") : NvidiaDrsHandler.ValueText(NvidiaSettingIds.VerticalSync, value);

    /// <summary>
    /// For example, 0 gives "Off" and 144 gives "144 FPS".
    /// </summary>
    private static string NvidiaCapText(uint fps) => fps == 0
        ? Loc.T("Off")
        : fps.ToString(CultureInfo.InvariantCulture) + " FPS";
}
