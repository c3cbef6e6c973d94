/*
 * Shows the EXPO/XMP guide in plain language: it loads the translated catalog guide, puts a
 * localized intro before its summary, exposes its steps and caution, and asks for navigation to
 * the BIOS guide.
 */
using System;
using System.Collections.Generic;
using GarteVia.Core.Localization;
using GarteVia.Core.Resources;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

/// <summary>EXPO / XMP in plain language, with a shortcut to the BIOS guide.</summary>
public sealed partial class MemoryProfileGuideViewModel : ObservableObject, IRequestsNavigation
{
    public const string GuideId = "expo";

    public event EventHandler<string>? NavigateRequested;

    public string Title => Loc.T("What are EXPO and XMP?");
    public string Text => Loc.T("Memory starts at a safe standard speed. Turning on EXPO (AMD) or XMP (Intel) in the BIOS runs it at the speed and timings it's rated for.") + " " + _guide.Summary;
    public IReadOnlyList<string> Steps => _guide.Steps;
    public string Caution => _guide.Caution;

    /// <summary>
    /// Because this is a field initializer, a missing guide makes construction throw, instead of
    /// failing later when a property is read.
    /// </summary>
    private readonly GuideItem _guide = ResourceTexts.Translated(ResourceCatalog.Guide(GuideId)
        ?? throw new InvalidOperationException("The EXPO / XMP guide is missing."));

    /// <summary>
    /// Raises NavigateRequested with "bios"; it does nothing when there are no subscribers.
    /// </summary>
    [RelayCommand]
    private void OpenBiosGuide() => NavigateRequested?.Invoke(this, "bios");
}
