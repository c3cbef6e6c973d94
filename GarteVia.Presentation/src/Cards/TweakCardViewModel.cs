using GarteVia.Core.Engine;
using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation.Cards;

/// <summary>
/// One tweak card.
/// </summary>
public sealed partial class TweakCardViewModel : ObservableObject
{
    private readonly Func<TweakCardViewModel, Task> _toggle;

    /// <summary>The checklist rows for a multi-select choice, or empty.</summary>
    public IReadOnlyList<ChoiceItem> ChoiceItems { get; } = Array.Empty<ChoiceItem>();

    public TweakCardViewModel(ITweak tweak, Risk effectiveRisk, Func<TweakCardViewModel, Task> toggle)
    {
        ArgumentNullException.ThrowIfNull(tweak);

        Tweak = tweak;
        EffectiveRisk = effectiveRisk;
        _toggle = toggle;

        // Only a single-select choice fills Choices. A multi-select choice leaves Choices empty
        // and uses ChoiceItems, and a plain on/off tweak leaves both empty.
        if (tweak.Choice is { MultiSelect: false } single)
        {
            Choices = [.. single.Values.Select(Shown)];
        }
        else
        {
            Choices = [];
        }

        // Without a multi-select choice, construction ends here and ChoiceItems keeps its empty
        // initializer, so ShowChecklist stays false.
        if (tweak.Choice is not { MultiSelect: true } choice)
        {
            return;
        }

        ChoiceItems = [.. choice.Values.Select(v => new ChoiceItem(v))];
        foreach (var item in ChoiceItems)
        {
            // Any change to a row (not only IsChecked) recomputes the selection. The handlers live
            // as long as the rows, and the rows live as long as this card.
            item.PropertyChanged += (_, _) => SelectChecked();
        }

        // This runs once after subscribing, so rows that start checked set SelectedChoice before
        // the first toggle. If the joined values match no option, SelectedChoice is null, which
        // keeps CanToggle false.
        SelectChecked();

        void SelectChecked() =>
            SelectedChoice = choice.Find(TweakChoice.Join(ChoiceItems.Where(i => i.IsChecked).Select(i => i.Value.Value)));
    }

    public bool ShowChecklist => ChoiceItems.Count > 0 && !HasUndo;

    public ITweak Tweak { get; }

    public TweakId Id => Tweak.Id;

    public string Name => Loc.T(Tweak.Name);

    public string ShortDescription => Loc.T(Tweak.ShortDescription);

    /// <summary>
    /// ShowManual implies Manual is not null. The text switches to the done wording once the status
    /// reads Enabled.
    /// </summary>
    public string CardDescription => ShowManual
        ? Loc.T(StatusKind == TweakStatusKind.AlreadySetByWindows ? Manual!.DoneText : Manual!.Text)
        : Loc.T(Tweak.CardDescription ?? Tweak.ShortDescription);

    public string? HonestyNote => Translated(Tweak.Details.HonestyNote);

    public string WhatItChanges => Loc.T(Tweak.Details.WhatItChanges);

    public string Why => Loc.T(Tweak.Details.Why);

    public string HowToUndo => Loc.T(Tweak.Details.HowToUndo);

    public IReadOnlyList<string> SideEffects => [.. Tweak.Details.SideEffects.Select(s => Loc.T(s.Text))];

    public IReadOnlyList<string> WhatCanHappen => [.. Tweak.WhatCanHappen.Select(line => Loc.T(line))];

    public Risk EffectiveRisk { get; private set; }

    public string RiskText => Loc.T(TweakText.Display(EffectiveRisk));

    public bool IsExtreme => EffectiveRisk == Risk.Extreme;

    public string ImpactText => Loc.T(TweakText.ImpactLabel(Tweak));

    /// <summary>
    /// Benefit and None ratings get no bars, so they show their label without the "Impact:" prefix.
    /// </summary>
    public int ImpactBars => Tweak.Impact switch
    {
        Impact.Noticeable => 3,
        Impact.Small or Impact.Situational => 2,
        _ => 0
    };

    public bool HasImpactBars => ImpactBars > 0;

    public bool IsNoMeasuredGain => Tweak.Impact == Impact.NoMeasuredGain;

    public bool IsBenefit => Tweak.Impact == Impact.NotForFps && Tweak.Benefit is not null;

    public string? ImpactIcon => IsBenefit
        ? TweakIcons.For(Tweak.Benefit!.Value)
        : IsNoMeasuredGain ? TweakIcons.NoMeasuredGain : null;

    public string ImpactLabelText => HasImpactBars
        ? Loc.T($"Impact: {ImpactText}")
        : ImpactText;

    public bool NeedsReboot => Tweak.Restart == RestartKind.Restart;

    public string RestartText => Tweak.Restart switch
    {
        RestartKind.SignOut => Loc.T("Takes effect after you sign out and back in."),
        RestartKind.Restart => Loc.T("Needs a restart before it takes effect."),
        _ => Loc.T("Takes effect straight away.")
    };

    public string RiskLabel => EffectiveRisk switch
    {
        Risk.Safe => Loc.T("Safe risk"),
        Risk.Moderate => Loc.T("Moderate risk"),
        Risk.High => Loc.T("High risk"),
        Risk.Extreme => Loc.T("Extreme risk"),
        _ => Loc.T($"{RiskText} risk")
    };

    public string? ConfidenceText => Tweak.Source is { } source ? Loc.T(TweakText.Display(source.Confidence)) : null;

    public string? ConfidenceTooltip => Tweak.Source is { } source ? Loc.T(TweakText.Explain(source.Confidence)) : null;

    /// <summary>
    /// No source and unknown confidence both show the question-mark icon.
    /// </summary>
    public string ConfidenceIcon => Tweak.Source?.Confidence switch
    {
        Confidence.Documented => "book-open",
        Confidence.CommunityVerified => "users",
        _ => "circle-question-mark"
    };

    public IReadOnlyList<string> SourceUrls => Tweak.Source?.Urls ?? Array.Empty<string>();

    public bool IsNew => Tweak.IsNew;

    public string Icon => TweakIcons.For(Tweak);

    /// <summary>
    /// A tweak with no tab has an empty location, which avoids a stray " › ".
    /// </summary>
    public string Where => Tweak.Tab == TweakTab.None
        ? string.Empty
        : Loc.T(TweakTabs.PageTitle(Tweak.Tab)) + " › " + Loc.T(TweakTabs.Display(Tweak.Tab));

    public IReadOnlyList<Chip> Chips =>
    [
        .. TweakText.Chips(Tweak.Warnings).Select(c => new Chip(Loc.T(c), ChipKind.Warning)),
        .. NeedsReboot ? new[] { new Chip(Loc.T("Needs reboot"), ChipKind.Info) } : Array.Empty<Chip>(),
        .. SideEffectChips.Select(c => new Chip(c, ChipKind.Info))
    ];

    /// <summary>
    /// Only these kinds earn a chip. MoreHeat falls to the default word in Chip. Distinct keeps
    /// repeated words to one chip, so two MorePower entries show a single "More power".
    /// </summary>
    public IReadOnlyList<string> SideEffectChips =>
    [
        .. Tweak.Details.SideEffects
            .Where(s => s.Kind is SideEffectKind.CaptureDisabled or SideEffectKind.Notifications or SideEffectKind.Appearance
                or SideEffectKind.CursorFeel or SideEffectKind.NetworkDrop or SideEffectKind.MorePower or SideEffectKind.Battery)
            .Select(s => Chip(s.Kind))
            .Distinct()
    ];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(IsOn), nameof(CanToggle), nameof(IsSupported), nameof(AutomationName), nameof(StatusChip), nameof(CardDescription))]
    public partial TweakStatusKind StatusKind { get; private set; } = TweakStatusKind.Unknown;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowManual), nameof(ShowManualButton), nameof(ManualLinkLabel), nameof(CardDescription), nameof(IsAvailable), nameof(StatusText), nameof(ShowSwitch), nameof(ShowConfigure), nameof(ShowLockedLook), nameof(AutomationName))]
    public partial ManualSetting? Manual { get; private set; }

    public bool ShowManual => Manual is not null && !HasUndo;

    public bool ShowManualButton => ShowManual && Manual?.Link is not null;

    public string? ManualLinkLabel => Translated(Manual?.LinkLabel);

    [ObservableProperty]
    public partial string? StatusDetail { get; private set; }

    [ObservableProperty]
    public partial string? Advisory { get; private set; }

    [ObservableProperty]
    public partial string? Note { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOn), nameof(CanToggle), nameof(ShowChoices), nameof(ShowChecklist), nameof(ShowCustomValue), nameof(ChoicePreview), nameof(ConfigureText), nameof(ShowLockedLook), nameof(ShowSwitch), nameof(ShowConfigure), nameof(WarningChips), nameof(ShowManual), nameof(ShowManualButton), nameof(CardDescription))]
    public partial bool HasUndo { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(AutomationName), nameof(StatusChip))]
    [NotifyPropertyChangedFor(nameof(CanToggle))]
    public partial bool IsChecking { get; set; } = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanToggle), nameof(LockText), nameof(WarningChips), nameof(ShowLockedLook), nameof(ShowSwitch), nameof(ShowConfigure))]
    public partial bool IsLocked { get; set; }

    [ObservableProperty]
    public partial bool IsExpanded { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(AutomationName))]
    public partial bool IsPausedForGame { get; set; }

    public string StatusText
    {
        get
        {
            if (IsChecking)
            {
                return Loc.T(IsPausedForGame ? "Paused while you're gaming" : "Checking…");
            }

            // A manual setting on an unsupported status means the change is possible only through
            // the Windows page, so the text says that instead of a generic "unsupported".
            if (ShowManual && StatusKind is TweakStatusKind.NotSupported)
            {
                return Loc.T("Windows doesn't let apps change this");
            }

            // The status text comes from the kind alone. The check's detail is shown separately in
            // StatusDetail.
            return Loc.T(new TweakStatus(StatusKind, null).Display);
        }
    }

    /// <summary>
    /// An undo counts as on even when the latest read says something else, such as Drifted.
    /// </summary>
    public bool IsOn => HasUndo || StatusKind is TweakStatusKind.AlreadySetByWindows;

    public bool IsSupported => StatusKind is not TweakStatusKind.NotSupported;

    /// <summary>
    /// When an undo exists, the card can toggle even if it is locked, unsupported or already
    /// enabled, so Undo always works. Without an undo, an Enabled setting has nothing to revert,
    /// and a tweak with a choice needs a selected value first.
    /// </summary>
    public bool CanToggle =>
        !IsChecking &&
        (HasUndo ||
         (IsSupported &&
          StatusKind is not TweakStatusKind.AlreadySetByWindows &&
          !IsLocked &&
          (Tweak.Choice is null || SelectedChoice is not null)));

    /// <summary>The radio options, or empty for a plain on/off tweak.</summary>
    public IReadOnlyList<TweakChoiceValue> Choices { get; }

    /// <summary>Translates a choice's text and preview for display, keeping the underlying value intact.</summary>
    private static TweakChoiceValue Shown(TweakChoiceValue value)
    {
        var shown = value with { Label = Loc.T(value.Label), Preview = Translated(value.Preview) };
        // Returning the original instance when translation changes nothing keeps it
        // reference-equal to its entry in choice.Values. OnSelectedChoiceChanged matches options
        // by reference and by index, so a fresh copy here would make every untranslated option
        // look foreign.
        return shown == value ? value : shown;
    }

    /// <summary>The small label above the options ("How strict?"), or null without a choice.</summary>
    public string? ChoiceLabel => Translated(Tweak.Choice?.Label);

    /// <summary>
    /// Whether to show the radio options. They belong to the dial before it is applied and to
    /// nothing once it is: a second control below the dial reads as a spare dial that could reset it.
    /// </summary>
    public bool ShowChoices => Tweak.Choice is { MultiSelect: false } && !HasUndo;

    /// <summary>The chosen option. Changing it updates the picker and the preview.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanToggle), nameof(ChoiceExplanation), nameof(ChoicePreview))]
    public partial TweakChoiceValue? SelectedChoice { get; set; }

    partial void OnSelectedChoiceChanged(TweakChoiceValue? value)
    {
        // A multi-select choice is skipped here because its SelectedChoice comes from the
        // checklist join, which is never one of the shown radio instances.
        if (value is null || Tweak.Choice is not { MultiSelect: false } choice)
        {
            return;
        }

        // Keep one shown instance per value. A selection object need not be the CollectionView's
        // current item object: Value and Equals still match, but WinUI may not deselect another row.
        for (var index = 0; index < choice.Values.Count && index < Choices.Count; index++)
        {
            // This swaps a raw preset for the shown instance at the same index. Setting
            // SelectedChoice runs this handler again, but then Choices[index] is the value itself,
            // so the loop finds no second swap and the recursion stops after one step. The loop
            // stops at the shorter of the two lists.
            if (ReferenceEquals(choice.Values[index], value) && !ReferenceEquals(Choices[index], value))
            {
                SelectedChoice = Choices[index];
                return;
            }
        }
    }

    /// <summary>Whether the choice allows any other value than its offered presets.</summary>
    public bool AllowsCustomValue => Tweak.Choice is { HasPresetsAndCustom: true };

    public bool ShowCustomValue => AllowsCustomValue && !HasUndo;

    /// <summary>The value typed into the free-text box.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CustomValueError))]
    public partial string CustomValue { get; set; } = string.Empty;

    partial void OnCustomValueChanged(string value)
    {
        if (Tweak.Choice is not { } choice || string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // Blank or whitespace input leaves the previous selection as it is. A non-blank value that
        // matches nothing sets SelectedChoice to null, which disables the toggle until the text is
        // valid. The text is trimmed, so " 5 " and "5" find the same option.
        SelectedChoice = choice.Find(value.Trim());
    }

    /// <summary>The message under the text box, or null while it's a preset or valid.</summary>
    public string? CustomValueError =>
        string.IsNullOrWhiteSpace(CustomValue) || Tweak.Choice?.Find(CustomValue.Trim()) is not null
            ? null
            : ChoiceHint;

    /// <summary>What a valid value looks like, for the text box's validation message.</summary>
    public string? ChoiceHint => Translated(Tweak.Choice?.Hint);

    public string? ChoicePreview => ShowChoices ? SelectedChoice?.Preview : null;

    /// <summary>What the chosen option changes on this PC, or null.</summary>
    public string? ChoiceExplanation => SelectedChoice is { } value && Tweak.Choice?.Explain is { } explain ? Translated(explain(value.Value)) : null;

    public string? LockText => IsLocked
        ? Loc.T($"Applying this needs {TierText}. Undo always works, whatever your plan.")
        : null;

    /// <summary>
    /// False while a read has failed, so the card can stand down and say so instead of offering a
    /// switch that would apply a change nobody can see.
    /// </summary>
    public bool IsAvailable => IsSupported || HasUndo || Manual is not null;

    /// <summary>What screen readers announce for this card (name, risk, impact, state).</summary>
    public string AutomationName => $"{Name}, {RiskLabel}, {ImpactChipText}, {StatusText}";

    public string ImpactTooltip
    {
        get
        {
            var meaning = ImpactMeaning;
            // The evidence line is added only when the tweak has a source. Otherwise the tooltip
            // is the impact meaning alone.
            return meaning + (ConfidenceText is { } confidence ? Environment.NewLine + Loc.T($"Evidence: {confidence}. {ConfidenceTooltip}") : string.Empty);
        }
    }

    /// <summary>What the chips' impact word means here, so benefit and privacy ratings read differently.</summary>
    private string ImpactMeaning
    {
        get
        {
            return Tweak.Impact switch
            {
                Impact.Noticeable => Loc.T("Impact: Noticeable. Most people notice the difference."),
                Impact.Small => Loc.T("Impact: Small. A small difference you may notice."),
                Impact.Situational => Loc.T("Impact: Situational. Helps on some PCs or in some situations."),
                Impact.NotForFps when Tweak.Benefit is { } benefit => Loc.T($"{Loc.T(TweakText.Display(benefit))}: {Loc.T(TweakText.Explain(benefit))} It doesn't change FPS."),
                Impact.NoMeasuredGain => Loc.T("No measured gain: the setting is real, but nobody has measured it making games faster."),
                _ => Loc.T($"Impact: {ImpactText}.")
            };
        }
    }

    public string ImpactChipText => HasImpactBars
        ? Loc.T($"Impact: {ImpactText.ToLowerInvariant()}")
        : ImpactText;

    /// <summary>All the words that apply, word by word, in priority order; the card shows two.</summary>
    public IReadOnlyList<CardChip> WarningChips => [.. AllWarningChips().Take(2)];

    private IEnumerable<CardChip> AllWarningChips()
    {
        // This yields the risk chip when the risk is Moderate or higher, or when either warning
        // flag is set, so RiskChipText always has at least one part.
        if (EffectiveRisk >= Risk.Moderate || Tweak.Warnings.HasFlag(TweakWarnings.AntiCheat) || Tweak.Warnings.HasFlag(TweakWarnings.Security))
        {
            // Danger tone starts at High. Moderate risk, and warning flags alone, use Warning
            // tone.
            yield return new CardChip("triangle-alert", EffectiveRisk >= Risk.High ? ChipTone.Danger : ChipTone.Warning, RiskChipText);
        }

        if (IsLocked)
        {
            yield return new CardChip("lock", ChipTone.Info, Loc.T($"Needs {TierText} to apply again (Undo always works)"));
        }

        if (HeatLines.Count > 0)
        {
            yield return new CardChip("thermometer", ChipTone.Warning, Loc.T("More heat or power use — see details"));
        }

        if (IsPrivacy && !IsBenefit)
        {
            yield return new CardChip("shield", ChipTone.Success, Loc.T("Privacy: Windows sends less about you"));
        }
    }

    private string RiskChipText
    {
        get
        {
            var parts = new List<string>();
            if (EffectiveRisk >= Risk.Moderate)
            {
                parts.Add(RiskLabel);
            }

            // At High risk and above, the anti-cheat and security words are left out, because the
            // risk label already carries the chip. For example, Moderate with the anti-cheat flag
            // reads "Moderate risk, anti-cheat warning — see details", while Safe with only the
            // trust flag reads "Security warning — see details".
            if (EffectiveRisk < Risk.High)
            {
                if (Tweak.Warnings.HasFlag(TweakWarnings.AntiCheat))
                {
                    // The first part starts with a capital letter and later parts are lowercase,
                    // because the parts are joined into one sentence.
                    parts.Add(parts.Count == 0 ? Loc.T("Anti-cheat warning") : Loc.T("anti-cheat warning"));
                }

                if (Tweak.Warnings.HasFlag(TweakWarnings.Security))
                {
                    parts.Add(parts.Count == 0 ? Loc.T("Security warning") : Loc.T("security warning"));
                }
            }

            return Loc.T($"{string.Join(", ", parts)} — see details");
        }
    }

    /// <summary>
    /// Only the count of these lines is read. The battery line adds to the count even when no side
    /// effect names heat or power.
    /// </summary>
    private IReadOnlyList<string> HeatLines =>
    [
        ..Tweak.Details.SideEffects.Where(s => s.Kind is SideEffectKind.MorePower or SideEffectKind.Battery).Select(s => s.Text),
        .. Tweak.Warnings.HasFlag(TweakWarnings.LaptopBattery) ? new[] { "On a laptop, the battery runs down faster." } : Array.Empty<string>()
    ];

    /// <summary>Whether this card is about privacy: on the Privacy and Security tab, or tagged with telemetry or privacy.</summary>
    private bool IsPrivacy => Tweak.Tab == TweakTab.GeneralPrivacy || Tweak.Keywords.Any(k => k.Contains("telemetry", StringComparison.OrdinalIgnoreCase) || k.Contains("privacy", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A checking spinner while a check is in flight, then the one state that matters.
    /// </summary>
    public CardChip? StatusChip
    {
        get
        {
            if (IsChecking)
            {
                return null;
            }

            // Kinds not listed here, including the plain off state, show no chip.
            return StatusKind switch
            {
                TweakStatusKind.AppliedRestartPending => new CardChip("rotate-cw", ChipTone.Warning, Loc.T("Restart needed to finish")),
                TweakStatusKind.Partial => new CardChip("circle-minus", ChipTone.Warning, Loc.T("Partly applied — see details")),
                TweakStatusKind.ChangedOutsideApp => new CardChip("triangle-alert", ChipTone.Warning, Loc.T("Changed outside the app — see details")),
                TweakStatusKind.NeedsAttention => new CardChip("triangle-alert", ChipTone.Warning, Loc.T("Needs attention — see details")),
                TweakStatusKind.ManagedByPolicy => new CardChip("lock", ChipTone.Info, Loc.T("Managed by your organisation — see details")),
                TweakStatusKind.AlreadySetByWindows => new CardChip("circle-check", ChipTone.Success, Loc.T("Already set on this PC")),
                TweakStatusKind.NotSupported => new CardChip("ban", ChipTone.Neutral, Loc.T("Not available on this PC — see details")),
                TweakStatusKind.Unknown => new CardChip("circle-x", ChipTone.Danger, Loc.T("Couldn't read this setting — see details")),
                _ => null
            };
        }
    }

    /// <summary>
    /// Whether the card has an option to choose.
    /// </summary>
    public bool HasOptions => Tweak.Choice is not null;

    /// <summary>On an applied option, reads as capability ("configure", "more options") instead of a verdict.</summary>
    public string ConfigureText => HasUndo ? Loc.T("Applied · Undo or change") : Loc.T("Configure");

    /// <summary>The subscription tier this tweak belongs to.</summary>
    public TweakTier Tier => Tweak.Tier;

    /// <summary>Whether this tweak belongs to the Premium tier.</summary>
    public bool IsPremium => Tier == TweakTier.Premium;

    public string TierText => Loc.T(TweakTiers.Display(Tier));

    /// <summary>
    /// Whether the card is locked and there's no manual change to show instead: the switch is the
    /// right control, and the lock banner below says why it's off.
    /// </summary>
    public bool ShowLockedLook => IsLocked && !HasUndo && Manual is null;

    /// <summary>The Configure button: card with options, not in the locked look, no manual change to show.</summary>
    public bool ShowConfigure => !ShowLockedLook && !ShowManual && HasOptions;

    /// <summary>The on/off switch: a plain toggle, for a card without options.</summary>
    public bool ShowSwitch => !ShowLockedLook && !ShowManual && !HasOptions;

    public event EventHandler? DetailsRequested;

    public event EventHandler? ConfigureRequested;

    public event EventHandler? UpgradeRequested;

    /// <summary>Opens the manual change (the tweak's Windows page).</summary>
    public event EventHandler<string>? SettingsRequested;

    [RelayCommand]
    private void OpenSettings()
    {
        // Once an undo exists, ShowManual is false, so the link is not raised even if Manual still
        // has one.
        if (ShowManual && Manual?.Link is { } url)
        {
            SettingsRequested?.Invoke(this, url);
        }
    }

    [RelayCommand]
    private void OpenDetails() => DetailsRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void Configure() => ConfigureRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void ShowUpgrade() => UpgradeRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Fills in what the check found.</summary>
    public void Update(TweakStatusResult result, Risk effectiveRisk)
    {
        // EffectiveRisk has a private setter and no generated notification, so the four
        // risk-derived names are raised by hand. IsAvailable and StatusChip are raised again at
        // the end because StatusKind's own notifications do not list IsAvailable.
        ArgumentNullException.ThrowIfNull(result);

        EffectiveRisk = effectiveRisk;
        OnPropertyChanged(nameof(EffectiveRisk));
        OnPropertyChanged(nameof(RiskText));
        OnPropertyChanged(nameof(RiskLabel));
        OnPropertyChanged(nameof(WarningChips));
        HasUndo = result.HasUndo;
        Manual = result.Manual;
        StatusKind = result.Status.Kind;
        // AlreadySetByWindows comes only with no undo (a tweak with changes to undo reads Applied),
        // so the detail text says there is nothing to undo instead of using the check's text.
        StatusDetail = result.Status.Kind == TweakStatusKind.AlreadySetByWindows ? Loc.T("Nothing to undo.") : Translated(result.Status.Detail);
        Advisory = Translated(result.Advisory);
        Note = Translated(result.Note);
        // IsChecking is cleared last so its dependents (StatusText, CanToggle, StatusChip) are
        // recomputed only after HasUndo, Manual and StatusKind hold the new result.
        IsChecking = false;
        OnPropertyChanged(nameof(IsAvailable));
        OnPropertyChanged(nameof(StatusChip));
    }

    /// <summary>
    /// Covers a toggle's own apply-and-undo round trip while the card is checking.
    /// </summary>
    public void ShowUndoBeforeCheck(bool hasUndo)
    {
        // This only has an effect while a check is running. Once Update has run, the checked
        // result owns HasUndo and this call is ignored.
        if (IsChecking)
        {
            HasUndo = hasUndo;
        }
    }

    /// <summary>
    /// Concurrent executions are allowed, so the command stays enabled while a toggle is running,
    /// and the callback receives overlapping calls for the same card.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task ToggleAsync() => _toggle(this);

    [RelayCommand]
    private void ToggleExpanded() => IsExpanded = !IsExpanded;

    /// <summary>The one word each side effect kind shows on the card.</summary>
    private static string Chip(SideEffectKind kind) => kind switch
    {
        SideEffectKind.CaptureDisabled => Loc.T("Capture off"),
        SideEffectKind.Notifications => Loc.T("Notifications"),
        SideEffectKind.Appearance => Loc.T("Looks plainer"),
        SideEffectKind.CursorFeel => Loc.T("Cursor feel"),
        SideEffectKind.NetworkDrop => Loc.T("Brief disconnect"),
        SideEffectKind.MorePower => Loc.T("More power"),
        _ => Loc.T("Battery")
    };

    /// <summary>
    /// Null passes through, so optional texts stay null instead of becoming a translated empty
    /// string.
    /// </summary>
    private static string? Translated(string? text) => text is null ? null : Loc.T(text);
}
