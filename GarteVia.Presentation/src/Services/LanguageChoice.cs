using GarteVia.Core.Localization;

namespace GarteVia.Presentation.Services;

/// <summary>
/// The first-run language chooser's rules, kept where a test can reach them.
/// </summary>
public static class LanguageChoice
{
    /// <summary>
    /// A fresh install only, and only when there is more than one language to choose from.
    /// An update must not suddenly start asking things it never asked.
    /// </summary>
    public static bool ShouldAsk(AppSettings saved, bool afterUpdate,
        IReadOnlyList<AppLanguage> offered)
    {
        ArgumentNullException.ThrowIfNull(saved);
        ArgumentNullException.ThrowIfNull(offered);

        // An accepted EULA version above zero marks an existing install even with no language
        // saved, so it is never asked.
        return string.IsNullOrEmpty(saved.Language) && saved.AcceptedEulaVersion == 0 && !afterUpdate && offered.Count > 1;
    }

    /// <summary>
    /// The remembered language resolved against what this build offers, English when it
    /// offers no match.
    /// </summary>
    public static AppLanguage Saved(AppSettings saved, IReadOnlyList<AppLanguage> offered)
    {
        ArgumentNullException.ThrowIfNull(saved);
        ArgumentNullException.ThrowIfNull(offered);

        // A null saved language matches no code, so it also falls back to English. The comparison
        // ignores case, so "EN" and "en" match.
        return offered.FirstOrDefault(l => l.Code.Equals(saved.Language,
            StringComparison.OrdinalIgnoreCase)) ?? AppLanguages.English;
    }
}
