using GarteVia.Core.Apps;
using static GarteVia.Core.Localization.Loc;

namespace GarteVia.Core.Debloat;

/// <summary>
/// One program that starts with Windows, explained in plain words.
/// </summary>
public sealed record AutorunRecommendation(AutorunAdvice Advice, string Text)
{
    /// <summary>
    /// The label shown on the button.
    /// </summary>
    public string Label => Advice switch
    {
        AutorunAdvice.Keep => T("Keep"),
        AutorunAdvice.YourChoice => T("Your choice"),
        AutorunAdvice.SafeToTurnOff => T("Safe to turn off"),
        _ => T("Check first"),
    };

    /// <summary>
    /// True when the advice is to keep the program or to check it first.
    /// </summary>
    public bool Warns => Advice is AutorunAdvice.Keep or AutorunAdvice.CheckFirst;
}

/// <summary>
/// Gives each program that starts with Windows a plain explanation.
/// </summary>
/// <remarks>
/// Words are checked from the most important group downward, and the
/// first match wins: security always outranks a known app.
/// </remarks>
public static class AutorunAdvisor
{
    // ---------------------------------------------------------- categories
    private static readonly string[] Security =
        ["SecurityHealth", "Windows Security", "Defender", "Malwarebytes", "Avast",
         "AVG", "Bitdefender", "Kaspersky", "Norton", "ESET", "McAfee", "Sophos"];

    /// <summary>
    /// Matched as plain substrings, so any name, path or publisher holding "update" counts, checked
    /// only after known apps and cloud sync.
    /// </summary>
    private static readonly string[] Updaters = ["update", "updater", "upgrade"];

    /// <summary>
    /// Matched as substrings, so short words also hit inside longer names; "HP " keeps its trailing
    /// space so it needs a word break after it.
    /// </summary>
    private static readonly string[] Hardware =
        ["Realtek", "NVIDIA", "AMD", "Radeon", "Intel", "Logitech", "LGHUB",
         "Razer", "Corsair", "iCUE", "SteelSeries", "HyperX", "ASUS", "Armoury",
         "MSI", "Gigabyte", "Synaptics", "ELAN", "Dolby", "Waves", "Nahimic",
         "Sonic", "Alienware", "Lenovo", "HP ", "Dell"];

    private static readonly string[] CloudSync =
        ["OneDrive", "Dropbox", "Google Drive", "iCloud", "MEGA", "Nextcloud"];

    /// <summary>
    /// Returns the suggestion for a startup entry.
    /// </summary>
    /// <param name="name">The name of the program.</param>
    /// <param name="command">The path it runs.</param>
    /// <param name="publisher">The company that made it, if known.</param>
    /// <returns>The plain suggestion and what it means.</returns>
    public static AutorunRecommendation For(string name, string command, string? publisher)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(command);
        // A null publisher adds nothing, so the text then ends in a space; every word list is
        // searched in this one joined string.
        var text = $"{name} {command} {publisher}";

        // Security first, before any rule can say it is harmless.
        if (Any(Security))
            return new AutorunRecommendation(AutorunAdvice.Keep, T("Security software: keep it running."));

        // Known apps are matched on the name alone, by prefix and ignoring case; the first app in
        // the list that matches is used.
        var known = KnownApps.All.FirstOrDefault(a =>
            a.StartupNamePrefixes.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase)) ||
            a.DisplayNamePrefixes.Any(p =>  name.StartsWith(p, StringComparison.OrdinalIgnoreCase)));
        if (known is not null)
            return new AutorunRecommendation(AutorunAdvice.SafeToTurnOff,
                T($"{known.Name} works fine when you open it yourself."));

        // Cloud sync is checked before updaters, so an updater path inside a sync app still gets
        // "Your choice".
        if (Any(CloudSync))
            return new AutorunRecommendation(AutorunAdvice.YourChoice,
                T("Keeps your files in sync: keep it if you use it to back up files."));

        if (Any(Updaters))
            return new AutorunRecommendation(AutorunAdvice.Keep,
                T("Keeps an app up to date and secure: keep it."));

        if (Any(Hardware))
            return new AutorunRecommendation(AutorunAdvice.YourChoice,
                T("Comes with your hardware (sound effects, RGB lighting, mouse or keyboard buttons): keep it if you use those features."));

        // An empty publisher is treated the same as a missing one.
        if (!string.IsNullOrEmpty(publisher))
            return new AutorunRecommendation(AutorunAdvice.CheckFirst,
                T($"From {publisher}. Find out what it does before turning it off."));

        return new AutorunRecommendation(AutorunAdvice.CheckFirst,
            T("No publisher is known. Find out what it is before turning it off."));

        // Matching ignores case, so "amd" also hits inside an unrelated path.
        bool Any(IEnumerable<string> words)
            => words.Any(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));
    }
}
