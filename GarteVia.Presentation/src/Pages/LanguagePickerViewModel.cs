using System;
using System.Collections.Generic;
using System.Linq;
using GarteVia.Core.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// The first thing a new player sees: the app's own languages in their own names, so no one has to already
/// understand English to find one they do. The title and the rest change with the pick, which is the reassurance
/// that the choice is taking: anything not yet translated still reads in English rather than going blank.
/// </summary>
public sealed partial class LanguagePickerViewModel : ObservableObject
{
    /// <summary>
    /// Each language's translations are built once, on first use, and cached for the life of the
    /// picker.
    /// </summary>
    private readonly Dictionary<AppLanguage, Translations> _words = [];

    public LanguagePickerViewModel(IReadOnlyList<AppLanguage> languages, AppLanguage start)
    {
        ArgumentNullException.ThrowIfNull(languages);
        Languages = languages;
        // A start language missing from the list falls back to the first entry. An empty list
        // throws here.
        Selected = languages.Contains(start) ? start : languages[0];
    }

    public IReadOnlyList<AppLanguage> Languages { get; }

    /// <summary>
    /// Title, Note and ContinueText are re-raised on each pick, so the whole screen switches to the
    /// chosen language.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title), nameof(Note), nameof(ContinueText))]
    public partial AppLanguage Selected { get; set; }

    public string Title => Words.T("Choose your language");
    public string Note => Words.T("You can change it any time in Settings.");
    public string ContinueText => Words.T("Continue");

    private Translations Words
    {
        get
        {
            // Selected can still be null through the setter, so English is the fallback for
            // lookups.
            var language = Selected ?? AppLanguages.English;
            return _words.TryGetValue(language, out var words) ? words : _words[language] = Translations.For(language);
        }
    }

    /// <summary>
    /// Raised by Continue. This view model does not apply or save the choice; that is left to the
    /// handler.
    /// </summary>
    public event EventHandler? Chosen;

    [RelayCommand]
    private void Continue() => Chosen?.Invoke(this, EventArgs.Empty);
}
