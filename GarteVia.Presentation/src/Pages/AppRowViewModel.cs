/*
 * Wraps one known app for a list row. It pairs the app with its startup rows and an optional icon
 * path, translates Advice on each read, and reports HasStartup when any startup row was given.
 */
using GarteVia.Core.Apps;
using GarteVia.Core.Localization;

namespace GarteVia.Presentation.Pages;

public sealed class AppRowViewModel
{
    public AppRowViewModel(KnownApp app, IReadOnlyList<StartupRowViewModel> startup, string? iconPath = null)
    {
        App = app;
        IconPath = iconPath;
        Startup = startup;
    }

    public KnownApp App { get; }
    public string Name => App.Name;
    public string? IconPath { get; }
    public string Advice => Loc.T(App.Advice);
    public IReadOnlyList<StartupRowViewModel> Startup { get; }
    public bool HasStartup => Startup.Count > 0;
}
