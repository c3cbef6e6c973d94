/*
 * Runs the profiles page: it shows the built-in profiles, saves what is on now as a named profile,
 * lists saved profiles with apply, delete and copy actions, and reads pasted share codes so they
 * can be reviewed and then saved. Each built-in card shows how many tweaks its profile resolves to
 * for the current system snapshot, engine tweak list and plan. Lock gates previewing, applying and
 * both save commands, and when it changes the cards are rebuilt and both save commands re-check
 * whether they can run. Every save or delete is followed by a reload from the store, so
 * SavedProfiles always reflects what the store returns. Reads that may be slow go through
 * Background.RunAsync with a read timeout, and callers catch the TimeoutException.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;

using GarteVia.Core.Engine;
using GarteVia.Core.Licensing;
using GarteVia.Core.Localization;
using GarteVia.Core.Profiles;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Cards;
using GarteVia.Presentation.Services;
using GarteVia.Presentation.Upgrade;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Pages;

public sealed partial class ProfilesViewModel : PageViewModel
{
    private readonly TweakEngine _engine;
    private readonly ISystemSnapshot _system;
    private readonly TweakCardStore _cards;
    /// <summary>
    /// Optional: without a store CanSave is false, both save commands stay disabled and the saved
    /// list reloads as empty.
    /// </summary>
    private readonly CustomProfileStore? _saved;
    private readonly IToastService? _toasts;
    private readonly TimeProvider _time;
    /// <summary>
    /// Optional: when absent, saved-profile cards get no copy-code action.
    /// </summary>
    private readonly IShellActions? _shell;

    /// <summary>Locks previewing, applying and saving profiles on plans without them, explaining why.</summary>
    public PlanLock Lock { get; }

    /// <summary>
    /// Only engine and system are null-checked; the clock falls back to the system clock so saved
    /// timestamps can be controlled from outside.
    /// </summary>
    public ProfilesViewModel(TweakEngine engine, ISystemSnapshot system, TweakCardStore cards, CustomProfileStore? saved = null, IToastService? toasts = null, TimeProvider? time = null, IShellActions? shell = null)
    {
        _shell = shell;
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(system);
        _engine = engine;
        _system = system;
        _cards = cards;
        _saved = saved;
        _toasts = toasts;
        _time = time ?? TimeProvider.System;
        Lock = new PlanLock(cards, PlanFeature.Profiles, Loc.T("Quick Optimise on Home is free, and undoing what a profile applied always works."));
        // The resolved counts depend on _cards.Plan and both save commands test Lock.IsLocked, so
        // a plan change must rebuild the cards and re-query CanExecute or the page keeps showing
        // stale counts and buttons.
        Lock.Changed += (_, _) =>
        {
            Profiles = BuildProfiles();
            SaveCurrentCommand.NotifyCanExecuteChanged();
            SaveImportCommand.NotifyCanExecuteChanged();
        };
        Profiles = BuildProfiles();
    }

    /// <summary>
    /// Resolves every built-in profile once per build and stores only the size of its Included
    /// list; the tweaks themselves are resolved again when a card is clicked.
    /// </summary>
    private List<ProfileCardViewModel> BuildProfiles() =>
        BuiltInProfiles.All.Select(p => new ProfileCardViewModel(
            p,
            ProfileResolver.Resolve(p.Id, _system.Current, _engine.Tweaks, _cards.Plan).Included.Count,
            PreviewAsync)).ToList();

    public override string Key => "profiles";

    public override string Title => Loc.T("Profiles");

    public override string Icon => "layers";

    public override bool ShowInSidebar => false;

    public override string Subtitle => Loc.T("Turn on a set of tweaks in one go, or save your own.");

    [ObservableProperty]
    public partial IReadOnlyList<ProfileCardViewModel> Profiles { get; private set; } = [];

    public string Intro => Loc.T("A profile is a ready-made set of tweaks. You see exactly what it changes first, and High-risk tweaks are never included.");

    public string SavedIntro => Loc.T("Save the tweaks you have on now as a profile, to put them back in one go later, for example after a Windows update. Game and startup app settings aren't included.");

    /// <summary>Saving needs a profile store to save into.</summary>
    public bool CanSave => _saved is not null;

    /// <summary>
    /// Rebuilt from scratch on each reload; HasSavedProfiles is computed from it and is raised by
    /// hand after the rebuild.
    /// </summary>
    public ObservableCollection<CustomProfileCardViewModel> SavedProfiles { get; } = [];

    public bool HasSavedProfiles => SavedProfiles.Count > 0;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCurrentCommand))]
    public partial string NewName { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string SaveMessage { get; private set; }

    /// <summary>
    /// Reloads the saved list every time the page is shown, so profiles saved elsewhere appear.
    /// </summary>
    public override Task OnShownAsync() => ReloadSavedAsync();

    /// <summary>
    /// What is actually on right now, for saving as a profile and sharing as a code: every tweak whose
    /// current state the app knows how to reverse, and its current choice for the tweaks that offer one.
    /// A tweak whose choice can't be read is left out, because a saved option would bring it straight back.
    /// </summary>
    public async Task<(IReadOnlyList<string> TweakIds, IReadOnlyDictionary<string, string> Options, IReadOnlyList<string> LeftOut)> CurrentSetupAsync()
    {
        // Ordinal keys, because tweak ids are matched exactly.
        var ids = new List<string>();
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        var leftOut = new List<string>();
        // Only cards that can be undone, meaning the tweak is currently applied, and that
        // CustomProfile allows in a profile are considered.
        foreach (TweakCardViewModel card in _cards.Cards.Where(c => c.HasUndo && CustomProfile.CanInclude(c.Tweak)))
        {
            if (card.Tweak.Choice is not null)
            {
                TweakId id = card.Tweak.Id;
                // The card's selected choice is used when it has one; otherwise the engine is
                // asked in the background. A timeout is not caught here and reaches the caller.
                string? value = card.SelectedChoice?.Value
                    ?? await Background.RunAsync($"Reading the current choice of {card.Name}",
                        ct => _engine.CurrentChoiceAsync(id, ct), Background.ReadTimeout);
                // An unreadable choice drops the whole tweak, not just its option. Example: three
                // tweaks on, one choice tweak unreadable, gives two ids and one name in LeftOut.
                if (value is null)
                {
                    leftOut.Add(card.Name);
                    continue;
                }
                options[card.Tweak.Id.Value] = value;
            }
            ids.Add(card.Tweak.Id.Value);
        }
        return (ids, options, leftOut);
    }

    /// <summary>
    /// Trimming means a name of only spaces keeps the command disabled.
    /// </summary>
    private bool CanSaveCurrent() => _saved is not null && NewName.Trim().Length > 0 && !Lock.IsLocked;

    [RelayCommand(CanExecute = nameof(CanSaveCurrent))]
    private async Task SaveCurrentAsync()
    {
        if (_saved is null)
        {
            return;
        }
        // The untrimmed name is what gets validated and saved.
        if (!CustomProfileStore.IsValidName(NewName))
        {
            SaveMessage = Loc.T(CustomProfileStore.NameRule);
            return;
        }
        (IReadOnlyList<string> TweakIds, IReadOnlyDictionary<string, string> Options, IReadOnlyList<string> LeftOut) setup;
        try
        {
            setup = await CurrentSetupAsync();
        }
        catch (TimeoutException)
        {
            SaveMessage = Loc.T("Your current tweaks couldn't be read in time. Try again in a moment.");
            return;
        }
        (IReadOnlyList<string> ids, IReadOnlyDictionary<string, string> options, IReadOnlyList<string> leftOut) = setup;
        // With nothing applied, nothing is written and the store is left unchanged.
        if (ids.Count is 0)
        {
            SaveMessage = Loc.T("Nothing to save yet: turn on the tweaks you want first, then save them as a profile.");
            return;
        }
        // Checked before saving, because afterwards the name always exists and the message
        // couldn't tell a replace from a new save.
        bool replacing = _saved.Find(NewName) is not null;
        try
        {
            // An empty option map is passed as null rather than as an empty dictionary.
            CustomProfile saved = _saved.Save(NewName, ids, options.Count > 0 ? options : null, _time.GetUtcNow());
            // Example: saving "Gaming" with 1 tweak and one unreadable choice gives "Saved
            // "Gaming" with 1 tweak." followed by the not-included sentence naming it.
            SaveMessage = (replacing ? Loc.T(ids.Count, $"Replaced \"{saved.Name}\" with {ids.Count} tweak.", $"Replaced \"{saved.Name}\" with {ids.Count} tweaks.")
                                     : Loc.T(ids.Count, $"Saved \"{saved.Name}\" with {ids.Count} tweak.", $"Saved \"{saved.Name}\" with {ids.Count} tweaks."))
                + (leftOut.Count > 0 ? " " + Loc.T($"Not included (their setting no longer matches one of their choices): {string.Join(", ", leftOut)}.") : string.Empty);
            _toasts?.Show(ToastKind.Success, Loc.T("Profile saved"), SaveMessage);
            // Cleared only on success, which also disables the command again until a new name is
            // typed.
            NewName = string.Empty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SaveMessage = Loc.T($"The profile couldn't be saved ({ex.Message}).");
        }
        // Reloads after both success and failure, so the list matches the store either way.
        await ReloadSavedAsync();
    }

    private async Task ReloadSavedAsync()
    {
        IReadOnlyList<CustomProfile> profiles;
        try
        {
            profiles = _saved is null
                ? []
                : await Background.RunAsync("Reading saved profiles", _saved.List, Background.ReadTimeout);
        }
        catch (TimeoutException)
        {
            // On timeout the current list is left as it was rather than cleared.
            return;
        }
        SavedProfiles.Clear();
        foreach (CustomProfile p in profiles)
        {
            SavedProfiles.Add(new CustomProfileCardViewModel(p, ApplySavedAsync, DeleteSavedAsync,
                _shell is null ? null : CopyCode));
        }
        OnPropertyChanged(nameof(HasSavedProfiles));
    }

    public string ShareIntro => Loc.T("Got a profile code from a friend? Paste it here. You see every tweak it holds before saving it, and applying it shows exactly what changes first.");

    /// <summary>A code someone sent, pasted in, waiting to be read.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ReadCodeCommand))]
    public partial string ImportCode { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string ImportMessage { get; private set; }

    /// <summary>What a read code holds, waiting to be saved, or nothing when there is none.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasImport))]
    [NotifyCanExecuteChangedFor(nameof(SaveImportCommand))]
    public partial SharedProfile? Imported { get; private set; }

    public bool HasImport => Imported is not null;

    /// <summary>
    /// Every tweak the code holds, by name, before anyone presses Save: whether this version can use it
    /// in a profile, and whether this PC already has it.
    /// </summary>
    [ObservableProperty]
    public partial IReadOnlyList<SharedTweakRow> ImportRows { get; private set; } = [];

    [ObservableProperty]
    public partial string ImportSummary { get; private set; } = string.Empty;

    /// <summary>The name the profile will be saved under, the sender's to begin with.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveImportCommand))]
    public partial string ImportName { get; set; } = string.Empty;

    /// <summary>Puts the profile's own text on the clipboard, ready to paste wherever it's going.</summary>
    private void CopyCode(CustomProfile profile)
    {
        // Also reports failure when CopyText returns false.
        if (_shell?.CopyText(ProfileShare.ToCode(profile)) == true)
        {
            _toasts?.Show(ToastKind.Success, Loc.T("Code copied"), Loc.T($"Paste it anywhere to share \"{profile.Name}\". It holds only the tweaks and their choices, nothing about your PC."));
            return;
        }
        _toasts?.Show(ToastKind.Error, Loc.T("Couldn't copy the code"), Loc.T("Another program is using the clipboard. Try again in a moment."));
    }

    /// <summary>
    /// A code of only whitespace keeps Read disabled.
    /// </summary>
    private bool CanReadCode() => ImportCode.Trim().Length > 0;

    [RelayCommand(CanExecute = nameof(CanReadCode))]
    private void ReadCode()
    {
        // On failure the previous import is dropped so its rows can't be saved by mistake, and the
        // reader's fault text is shown.
        SharedProfile? shared = ProfileShare.Read(ImportCode, out string? fault);
        if (shared is null)
        {
            Imported = null;
            ImportRows = [];
            ImportMessage = fault!;
            return;
        }

        // Which tweaks this version would include is computed once, not once per row.
        CustomProfileRequest read = shared.ToProfile().ToRequest(_engine.Tweaks);
        // A set, so checking each row below is a lookup instead of a scan.
        HashSet<TweakId> included = read.Request.Tweaks.ToHashSet();

        List<SharedTweakRow> rows = shared.TweakIds
            .Select(text =>
            {
                TweakId id = default;
                // Ids that don't parse or that match no card keep their raw text as the name and
                // count as not included.
                TweakCardViewModel? match = TweakId.TryParse(text, out id)
                    ? _cards.Cards.FirstOrDefault(c => c.Id == id)
                    : null;
                return new SharedTweakRow(
                    Name: match is not null ? TitleCase.Apply(match.Name) : text,
                    Included: match is not null && included.Contains(match.Id),
                    AlreadyOn: match?.HasUndo ?? false);
            })
            // What can be used first, what is left out after it, by name within each.
            .OrderByDescending(r => r.Included)
            .ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        int offered = rows.Count(r => r.Included);
        // Only included rows count as already on; a left-out tweak that is on is not counted.
        int alreadyOn = rows.Count(r => r.Included && r.AlreadyOn);
        // Example: 5 rows, 3 included, 1 of those on, gives "3 tweaks in it can be used on this
        // PC. 1 of them is already on. 2 are left out: ...".
        int leftOut = rows.Count - offered;
        ImportSummary = $"{Loc.T(offered, $"{offered} tweak in it can be used on this PC.", $"{offered} tweaks in it can be used on this PC.")}"
            + (alreadyOn > 0 ? $" {Loc.T(alreadyOn, $"{alreadyOn} of them is already on.", $"{alreadyOn} of them are already on.")}" : string.Empty)
            + (leftOut > 0 ? $" {Loc.T(leftOut, $"{leftOut} is left out: this version doesn't have it, or doesn't allow it in a profile.", $"{leftOut} are left out: this version doesn't have them, or doesn't allow them in a profile.")}" : string.Empty);
        ImportRows = rows;
        ImportName = shared.Name;
        ImportMessage = null!;
        // Set last, so by the time HasImport turns true and Save is re-checked, rows, summary and
        // name are already filled in.
        Imported = shared;
    }

    private bool CanSaveImport() => _saved is not null && Imported is not null && ImportName.Trim().Length > 0 && !Lock.IsLocked;

    [RelayCommand(CanExecute = nameof(CanSaveImport))]
    private async Task SaveImportAsync()
    {
        // Guards again and captures Imported into a local for the rest of the method.
        if (_saved is null || Imported is not { } shared)
        {
            return;
        }
        if (!CustomProfileStore.IsValidName(ImportName))
        {
            ImportMessage = Loc.T(CustomProfileStore.NameRule);
            return;
        }
        // Unlike saving the current setup, an import never overwrites an existing profile with the
        // same name.
        if (_saved.Find(ImportName) is not null)
        {
            ImportMessage = Loc.T("You already have a profile with that name. Pick another name.");
            return;
        }

        try
        {
            // Saves every id and option exactly as read, including tweaks this version leaves out;
            // ToRequest sorts them out again when the profile is applied.
            CustomProfile saved = _saved.Save(ImportName, shared.TweakIds, shared.Options, _time.GetUtcNow());
            _toasts?.Show(ToastKind.Success, Loc.T("Profile saved"), Loc.T($"\"{saved.Name}\" is in Your profiles. Press Apply to see what it changes."));
            // Success resets every import field, which also empties the code box and disables
            // Read.
            CancelImport();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ImportMessage = Loc.T($"The profile couldn't be saved ({ex.Message}).");
        }
        await ReloadSavedAsync();
    }

    [RelayCommand]
    private void CancelImport()
    {
        // Clearing Imported also turns HasImport off and disables Save for the import.
        Imported = null;
        ImportRows = [];
        ImportSummary = string.Empty;
        ImportCode = string.Empty;
        ImportName = string.Empty;
        ImportMessage = null!;
    }

    /// <summary>
    /// The same preview as any other run: one click is not consent, you see what a profile is about to
    /// change first, and what this version had to leave out.
    /// </summary>
    private async Task ApplySavedAsync(CustomProfile profile)
    {
        // On a locked plan an upgrade is requested for the lock's tier and nothing is planned.
        if (Lock.IsLocked)
        {
            _cards.RequestUpgrade(Lock.Tier);
            return;
        }
        CustomProfileRequest request = profile.ToRequest(_engine.Tweaks);
        // The left-out list is shown before the run, so the preview isn't the first sign of it.
        if (request.LeftOut.Count > 0)
        {
            _toasts?.Show(ToastKind.Info, profile.Name,
                Loc.T($"Left out (not offered in a profile by this version): {string.Join(", ", request.LeftOut)}."));
        }
        // The card store runs the plan under the profile's name; the engine builds the plan with
        // the store's cancellation token.
        await _cards.RunPlanAsync(profile.Name, ct => _engine.PlanApplyAsync(request.Request, ct));
    }

    /// <summary>Forgetting a profile is just forgetting it: the tweaks it applied stay as they are.</summary>
    private async Task DeleteSavedAsync(CustomProfile profile)
    {
        try
        {
            // The profile is removed from the store only; no tweak is undone.
            _saved?.Delete(profile.Name);
            _toasts?.Show(ToastKind.Info, Loc.T("Profile deleted"),
                Loc.T($"\"{profile.Name}\" was deleted. Tweaks it applied stay as they are."));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _toasts?.Show(ToastKind.Error, Loc.T("Couldn't delete the profile"), ex.Message);
        }
        // Reloads whether the delete worked or not.
        await ReloadSavedAsync();
    }

    private async Task PreviewAsync(ProfileInfo profile)
    {
        // Quick Optimise has its own page, so picking it goes there.
        if (profile.Id == "quick-optimise")
        {
            RequestNavigate("quick-optimise");
            return;
        }
        if (Lock.IsLocked)
        {
            _cards.RequestUpgrade(Lock.Tier);
            return;
        }
        // Resolves again at click time instead of reusing the card's count, so the plan uses the
        // current snapshot and plan.
        ResolvedProfile resolved = ProfileResolver.Resolve(profile.Id, _system.Current, _engine.Tweaks, _cards.Plan);
        await _cards.RunPlanAsync(Loc.T(profile.Name),
            ct => _engine.PlanApplyAsync(new ApplyRequest([.. resolved.Included.Select(t => t.Id)], profile.Id, null), ct));
    }
}
