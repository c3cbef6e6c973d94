namespace GarteVia.Presentation.Pages;

using System;
using GarteVia.Core.Abstractions;
using GarteVia.Presentation.Cards;
using GarteVia.Presentation.Services;

/// <summary>Collaborators used by the settings page.</summary>
/// <param name="Cards">Tweak-card store.</param>
/// <param name="System">System snapshot.</param>
/// <param name="Saver">File saver.</param>
/// <param name="Store">Durable store.</param>
/// <param name="Paths">Resolved paths.</param>
/// <param name="Time">Time provider.</param>
/// <param name="ExePath">Closure resolving the running exe.</param>
public sealed record SettingsExtras(
    TweakCardStore Cards,
    ISystemSnapshot System,
    IFileSaver Saver,
    IAppDataStore Store,
    AppPaths Paths,
    TimeProvider Time,
    Func<string> ExePath);
