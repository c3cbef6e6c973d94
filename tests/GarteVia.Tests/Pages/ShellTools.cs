using GarteVia.Presentation;
using GarteVia.Presentation.Pages;

namespace GarteVia.Tests.Pages;

internal static class ShellTools
{
    /// <summary>The one tool of type <typeparamref name="T"/> on the tweak page <paramref name="page"/>: above, below or over a
    /// tab's cards.</summary>
    public static T Tool<T>(this ShellViewModel shell, string page) => shell.Pages.OfType<TweakPageViewModel>().Single(p => p.Key == page)
        .AllTabs.SelectMany(t => t.Extras.Concat(t.Below.Select(b => b.Content)).Concat(t.Toolbar)).OfType<T>().Distinct().Single();
}
