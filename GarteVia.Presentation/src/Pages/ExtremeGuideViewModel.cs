using System.Collections.Generic;
using System.Linq;
using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GarteVia.Presentation.Pages;

/// <summary>The guide to the extreme tweaks: what they do, why most players shouldn't anyway, and where Combo keeps them.</summary>
public sealed partial class ExtremeGuideViewModel : ObservableObject
{
    private readonly ExtremeTweaksSetting? _setting;

    /// <param name="setting">The Settings toggle that reveals the extreme tweaks; when on, the writing says why. Null keeps the constructor usable without one.</param>
    public ExtremeGuideViewModel(ExtremeTweaksSetting? setting)
    {
        // Headings and lines are translated once here, so the text keeps the language active at
        // construction.
        Sections = [.. ExtremeGuide.Sections.Select(s => new GuideSection(Loc.T(s.Heading), [.. s.Lines.Select(l => Loc.T(l))]))];
        _setting = setting;
        // StateText is computed, so it must be raised by hand when the toggle changes.
        if (setting is not null) setting.Changed += (_, _) => OnPropertyChanged(nameof(StateText));
    }

    public string Title => Loc.T("Extreme tweaks — read first");
    public string Intro => Loc.T("Extreme tweaks switch off protections Windows turns on for good reasons, or change how the whole PC keeps time. Most players gain nothing measurable from them. They're here because people ask for them, and doing them through Combo's Tweaks is safer than a random script: every one is backed up and can be undone exactly.");
    public IReadOnlyList<GuideSection> Sections { get; }
    /// <summary>
    /// A null setting counts as off, so the hidden wording shows.
    /// </summary>
    public string StateText => _setting?.IsOn == true
        ? Loc.T($"Show extreme tweaks is on (Settings). Each one still asks you to type {Phrase}.")
        : Loc.T("Extreme tweaks are hidden. To see them, turn on Settings › Show extreme tweaks.");

    private static string Phrase => "I UNDERSTAND";
}
