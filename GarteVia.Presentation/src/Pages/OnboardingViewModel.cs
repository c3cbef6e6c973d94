/*
 * Steps the user through a four-page introduction and records acceptance of the licence terms in
 * the settings store. Step, kept between 0 and LastStep, selects the title and paragraphs; its
 * change notifications refresh those texts and re-check the Next and Back commands. GetStarted
 * needs Accepted to be true, writes the accepted terms version, time and app version, and then
 * raises Completed for the host to act on. The constructor reads the stored settings once to
 * decide whether to jump straight to the last step for re-acceptance.
 */
using GarteVia.Core;
using GarteVia.Presentation.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarteVia.Core.Localization;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// Drives the first-run walkthrough: four plain-language steps and the acceptance
/// of the licence terms, which is recorded in the settings. When older terms were
/// accepted before, it opens on the last step with a summary of what changed.
/// </summary>
public sealed partial class OnboardingViewModel : ObservableObject
{
    private SettingsStore store;
    private TimeProvider time;
    private IShellActions shell;

    /// <summary>
    /// Steps are numbered 0 to 3; StepNumber and the switch expressions rely on this count.
    /// </summary>
    private const int LastStep = 3;

    public OnboardingViewModel(SettingsStore store, TimeProvider time, IShellActions shell)
    {
        this.store = store;
        this.time = time;
        this.shell = shell;

        // On re-acceptance the explanatory steps are skipped, and ChangeSummary becomes non-null
        // so the view can show what changed.
        if (Reaccepting(this.store))
        {
            Step = LastStep;
            ChangeSummary = Loc.T(AppSettings.EulaChangeSummary);
        }
    }

    /// <summary>The disclaimer about results; the last step shows it.</summary>
    public static string SpecDisclaimer =>
        Loc.T("Results vary by PC and game. Every change is backed up first, and Undo puts it back.");

    /// <summary>
    /// All step-derived texts and both navigation commands depend on Step, so they are re-raised
    /// here.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsFirst), nameof(IsLast), nameof(StepTitle), nameof(StepText), nameof(StepNumber)), NotifyCanExecuteChangedFor(nameof(NextCommand), nameof(BackCommand))]
    public partial int Step { get; private set; }

    [ObservableProperty]
    public partial string? ChangeSummary { get; private set; }

    /// <summary>
    /// True when terms were accepted before, but an older version of them.
    /// </summary>
    private static bool Reaccepting(SettingsStore store)
    {
        // 0 means nothing was accepted and 9 is the version GetStarted writes; only values in
        // between, such as 5, count as an older acceptance, and negative values do not.
        var version = store.Load().AcceptedEulaVersion;
        return version > 0 && version < 9;
    }

    /// <summary>
    /// Ticking the box is what enables GetStarted.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(GetStartedCommand))]
    public partial bool Accepted { get; set; }

    public event EventHandler? Completed;

    public bool IsFirst => Step == 0;
    public bool IsLast => Step == LastStep;

    /// <summary>
    /// Shown one-based: Step 2 reads "Step 3 of 4".
    /// </summary>
    public string StepNumber => Loc.T($"Step {Step + 1} of {LastStep + 1}");

    /// <summary>
    /// The default arm covers step 3, the last one.
    /// </summary>
    public string StepTitle => Step switch
    {
        0 => Loc.T("What Combo's Tweaks does"),
        1 => Loc.T("How to use Combo's Tweaks"),
        2 => Loc.T("We create a restore point first"),
        _ => Loc.T("Before you start"),
    };

    /// <summary>
    /// The fourth step gives the disclaimer and the prices, then the acceptance
    /// of the EULA.
    /// </summary>
    public IReadOnlyList<string> StepText => Step switch
    {
        0 => new[]
        {
            Loc.T("Proven Windows settings for gaming, each with an honest note on what it does, how risky it is and how much it's likely to help."),
            Loc.T("Nothing is turned on by default. Every tweak can be undone. Clean-up and repair actions can't, and we tell you before they run."),
            Loc.T("Privacy: we only touch the settings each tweak needs. No telemetry, no personal files, no hidden network calls."),
        },
        1 => new[]
        {
            Loc.T("1. Open a page on the left (General, Hardware, Network…) and read a card's Details."),
            Loc.T("2. Turn its switch on. You see exactly what changes and are asked first when it matters."),
            Loc.T("3. Restart if the card says so. The card shows what's applied."),
            Loc.T("4. Changed your mind? Turn the switch off, or use Backups & Fixes › Undo everything."),
        },
        2 => new[]
        {
            Loc.T("We try to create a Windows restore point before your first change; if Windows can't, we ask you."),
            Loc.T("Before every change we also save the original value, so you can undo any tweak, or everything at once, from Backups & Fixes."),
            Loc.T("Undo and restore points don't bring back deleted files, don't turn System Protection off again, and don't cover settings changed later by you or other programs."),
        },
        _ => new[]
        {
            SpecDisclaimer,
            Loc.T("Free costs nothing. Plus and Premium are one-time purchases in AUD for one person's PCs, for the major version you buy, with a 14-day money-back guarantee on top of your rights under the Australian Consumer Law."),
            Loc.T("By selecting \"I have read and accept\" you agree to the licence terms (EULA) shipped with Combo's Tweaks."),
        },
    };

    /// <summary>
    /// Next is disabled on the last step and Back on the first, which keeps Step between 0 and
    /// LastStep.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanNext))]
    private void Next() => Step += 1;

    private bool CanNext() => Step < LastStep;

    [RelayCommand(CanExecute = nameof(CanBack))]
    private void Back() => Step -= 1;

    private bool CanBack() => Step > 0;

    [RelayCommand(CanExecute = nameof(Accepted))]
    private void GetStarted()
    {
        // The with-expression copies the loaded settings and replaces only the three acceptance
        // fields, so all other settings are kept; the time comes from the injected TimeProvider.
        store.Save(store.Load() with
        {
            AcceptedEulaVersion = 9,
            AcceptedAtUtc = time.GetUtcNow(),
            AcceptedAppVersion = ProductInfo.Version,
        });
        // Cleared before Completed fires, so the change notice is no longer shown.
        ChangeSummary = null;
        Completed?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Decline() => shell.Exit();

    /// <summary>
    /// Back to the first step, with the accept box unticked again.
    /// </summary>
    public void Restart()
    {
        // Only the step and the tick are reset; ChangeSummary is left unchanged.
        Step = 0;
        Accepted = false;
    }
}
