/*
 * Backs the Support page. The product name, version, support address and disclaimer come from
 * shared static sources, and the never-include list and network myths are translated once in the
 * constructor. Mail and browser commands go through the injected shell actions, and the settings
 * command goes through RequestNavigate.
 */
using GarteVia.Core;
using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Services;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

// The Support / About page.
public sealed partial class AboutViewModel : PageViewModel
{
    private readonly IShellActions _shell;

    public AboutViewModel(IShellActions shell)
    {
        _shell = shell;
        // Each item is copied with its Item and Reason passed through Loc.T, so the stored strings
        // are in the language that was active when the view model was built.
        NeverInclude = [.. GarteVia.Core.Tweaks.NeverInclude.Items.Select(i => i with { Item = Loc.T(i.Item), Reason = Loc.T(i.Reason) })];
        NetworkMyths = [.. GarteVia.Core.Tweaks.NeverInclude.NetworkMyths.Select(m => Loc.T(m))];
    }

    public override string Key => "about";
    public override string Title => Loc.T("Support");
    public override string Icon => "life-buoy"; // lifebuoy
    public override string Subtitle => Loc.T("Help, how to reach us, and what Combo's Tweaks never does.");
    public override bool IsFooter => true;

    public string ProductName => ProductInfo.Name;
    /// <summary>
    /// The version is interpolated before Loc.T runs, so the lookup key includes the version number
    /// itself.
    /// </summary>
    public string VersionText => Loc.T($"Version {ProductInfo.Version}");
    public string SupportEmail => ProductInfo.SupportEmail;
    public string Disclaimer => OnboardingViewModel.SpecDisclaimer;

    public IReadOnlyList<NeverIncludeItem> NeverInclude { get; }
    public IReadOnlyList<string> NetworkMyths { get; }

    // Honest, conditional status.
    public string Protections => Loc.T("Memory Integrity/VBS off and Disable dynamic tick aren't offered yet. They change how Windows starts, so they'll come only after we've tested that each one can be undone from Safe Mode too. Even then they'll be opt-in High-risk tweaks only: never in any profile, Quick Optimise or CLI profile, and each with its own confirmation.");

    [RelayCommand]
    private void Email() => _shell.OpenMail(ProductInfo.SupportEmail);

    [RelayCommand]
    private void SuggestIdea() => _shell.OpenMail(ProductInfo.SupportEmail, "Idea for Combo's Tweaks " + ProductInfo.Version);

    public bool HasDiscord => ProductInfo.DiscordInvite is not null;

    // Opens the community server invite in the browser.
    [RelayCommand]
    private void OpenDiscord()
    {
        // This repeats the test in HasDiscord, so the command does nothing when no invite is set.
        if (ProductInfo.DiscordInvite is { } invite) _shell.OpenWebsite(invite);
    }

    [RelayCommand]
    private void OpenSettings() => RequestNavigate("settings");
}
