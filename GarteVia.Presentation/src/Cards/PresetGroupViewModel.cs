/*
 * Builds the view models for areas of a tweak page where several alternative presets sit side by
 * side under one explanation. A PresetGroupViewModel holds the explanation text, an optional link
 * and a list of preset cards. Its constructor points every card's ReloadGroup at the group's
 * LoadAsync, so a change made through one card refreshes the facts shown on all of them. The
 * static PresetGroups methods assemble specific groups: power plans, USB input, NVIDIA profiles
 * and network adapters. For some cards they supply a ReadFacts delegate that reads live machine
 * state each time facts load, and Members reports which tweaks a group can change.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using GarteVia.Core.Engine;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using static GarteVia.Core.Localization.Loc;

namespace GarteVia.Presentation.Cards;

/// <summary>One explainable area for a family of tweaks: its own
/// explanation, then the presets it manages.</summary>
public sealed partial class PresetGroupViewModel : ObservableObject, Pages.ILoadsWhenShown, Pages.IUsesTweaks
{
    /// <summary>
    /// Icon name, heading and body of the explanation shown before the presets; the constructor
    /// stores them as given and null-checks only the preset list.
    /// </summary>
    public string InfoIcon { get; }
    public string InfoTitle { get; }
    public string InfoText { get; }

    /// <summary>All the presets shown side by side. Each card reloads the whole group
    /// through the callback it is handed here.</summary>
    public IReadOnlyList<PresetCardViewModel> Presets { get; }

    /// <summary>
    /// Flattens every card's tweak ids without removing repeats. In the NVIDIA group both cards
    /// carry the same id, so it appears twice here; PresetGroups.Members is the deduplicated form.
    /// </summary>
    public IEnumerable<TweakId> TweaksUsed => Presets.SelectMany(p => p.Tweaks);

    public PresetGroupViewModel(string infoIcon, string infoTitle, string infoText, IReadOnlyList<PresetCardViewModel> presets)
    {
        // Only the list is checked; a null entry inside it would fail in the loop below when its
        // ReloadGroup is assigned.
        ArgumentNullException.ThrowIfNull(presets);
        InfoIcon = infoIcon;
        InfoTitle = infoTitle;
        InfoText = infoText;
        Presets = presets;

        // Overwrites whatever ReloadGroup a card already had, so a card placed in two groups
        // reloads only the group built last. The whole group is reloaded because applying one
        // preset can revert another (see RevertFirst), which changes what the other cards show.
        foreach (var each in presets) each.ReloadGroup = LoadAsync;
    }

    public async Task LoadAsync()
    {
        // Cards load one at a time, each awaited before the next, so their reads never overlap. An
        // exception from one card stops the loop, and later cards keep their old facts.
        foreach (var each in Presets) await each.LoadFactsAsync();
    }

    /// <summary>An optional link shown under the presets.</summary>
    public string? LinkText { get; init; }
    /// <summary>
    /// Set only through init, so a group's link is fixed once it is built.
    /// </summary>
    public Uri? LinkUrl { get; init; }
    public Action<Uri>? OpenLink { get; init; }
    /// <summary>
    /// The link shows only when text, address and handler are all present; a missing handler hides
    /// it even when text and address are set.
    /// </summary>
    public bool HasLink => LinkText is not null && LinkUrl is not null && OpenLink is not null;

    /// <summary>Opens <see cref="LinkUrl"/> through the handed-in <see cref="OpenLink"/>.</summary>
    [RelayCommand]
    private void Open()
    {
        // HasLink has just confirmed OpenLink and LinkUrl are non-null, so the ! operators only
        // restate that check. When HasLink is false the command does nothing.
        if (HasLink) OpenLink!(LinkUrl!);
    }
}

/// <summary>The presets on a tweak page, described in one place.</summary>
public static class PresetGroups
{
    // An ultimate-performance plan that may already be active; applying either
    // preset has to undo it first, or it stays active beside the one it replaced.
    private static readonly TweakId UltimatePlan = TweakId.Parse("fps.ultimate-performance");

    /// <summary>
    /// Two cards, one per plan, with fixed ratings and no ReadFacts. Each card's RevertFirst lists
    /// the other plan plus UltimatePlan, so applying either removes whichever of the other two is
    /// active and only one plan is left at a time.
    /// </summary>
    public static PresetGroupViewModel PowerPlans(TweakCardStore cards, TweakEngine engine)
        => new(
            infoIcon: "circle-question-mark",
            infoTitle: T("What is a power plan?"),
            infoText: T("Sets how quickly your processor speeds up and when the PC saves power. Our plans change only what matters for games, and one plan is active at a time."),
            presets:
            [
                new PresetCardViewModel(cards, engine, "monitor",
                    T("Combo's Desktop plan"),
                    T("Quick to respond and steady in games, for PCs that are always plugged in. Uses a little more power and runs a little warmer than Balanced."),
                    PowerPlanTweaks.DesktopPlan.Id)
                {
                    // Where this plan sits on the page's three scales: which one wins, and what it costs.
                    Ratings =
                    [
                        new PresetRating("zap", T("Performance & responsiveness"), 5),
                        new PresetRating("activity", T("Steady FPS"), 4),
                        new PresetRating("thermometer", T("Power use & temperature"), 3),
                    ],
                    RevertFirst = [PowerPlanTweaks.LaptopPlan.Id, UltimatePlan],
                    UnavailableText = T("Not for laptops: use the Laptop plan."),
                },
                new PresetCardViewModel(cards, engine, "laptop",
                    T("Combo's Laptop plan"),
                    T("As quick as Balanced when plugged in; on battery the processor stays at its base speed so the laptop stays cool and lasts longer."),
                    PowerPlanTweaks.LaptopPlan.Id)
                {
                    Ratings =
                    [
                        new PresetRating("zap", T("Performance & responsiveness"), 4),
                        new PresetRating("activity", T("Steady FPS"), 4),
                        new PresetRating("thermometer", T("Power use & temperature"), 4),
                    ],
                    RevertFirst = [PowerPlanTweaks.DesktopPlan.Id, UltimatePlan],
                    UnavailableText = T("For laptops only."),
                },
            ]);

    public static PresetGroupViewModel UsbInput(TweakCardStore cards, TweakEngine engine)
    {
        // Checked up front because the local Facts function below dereferences engine.Machine only
        // later, when a card loads its facts.
        ArgumentNullException.ThrowIfNull(engine);
        // Direct casts: if either catalogue entry is not a UsbInputPresetTweak, this throws
        // InvalidCastException before any card is built.
        var controller = (UsbInputPresetTweak)InputTweaks.UsbControllerPowerOff;
        var keyboardMouse = (UsbInputPresetTweak)InputTweaks.UsbHidPowerSavingOff;

        // Builds one rating per device the preset finds on the machine. The numeric value is
        // always 0, and a chip text and tone carry the state instead. The device list is read anew
        // on every call, so unplugging a device changes the card on the next load.
        PresetFacts Facts(UsbInputPresetTweak preset)
        {
            var ratings = new List<PresetRating>();
            ratings.AddRange(preset.Devices(engine.Machine).Select(d =>
            {
                // Off only when the device has at least one power node and none of them has power
                // saving enabled. A device with two nodes, one still enabled, shows "Power saving
                // on" in the neutral tone. A device with no nodes shows "Found", also neutral,
                // because All would be true for an empty list and the count check prevents that.
                var off = d.PowerNodes.Count > 0 && d.PowerNodes.All(n => !n.PowerSavingEnabled);
                return new PresetRating("usb", d.Name, 0,
                    d.PowerNodes.Count == 0 ? T("Found")
                    : off ? T("Power saving off")
                    : T("Power saving on"),
                    off ? ChipTone.Success : ChipTone.Neutral);
            }));
            // Copies the list into the collection the PresetFacts constructor takes; with no
            // devices found this is an empty set of facts.
            return new PresetFacts([.. ratings]);
        }
        // Parameterless wrappers, so each card's ReadFacts captures its own preset together with
        // engine.
        PresetFacts ControllerFacts() => Facts(controller);
        PresetFacts KeyboardMouseFacts() => Facts(keyboardMouse);

        return new PresetGroupViewModel(
            infoIcon: "circle-question-mark",
            infoTitle: T("How does USB power saving work?"),
            infoText: T("Stops Windows putting your wired USB devices to sleep. You confirm each one still works, or it's put back; wireless and built-in devices are never changed."),
            presets:
            [
                new PresetCardViewModel(cards, engine, "gamepad",
                    T("Optimise USB for controller"),
                    T("Stops Windows putting your controller's USB connection to sleep. Wireless controllers still sleep on their own."),
                    controller.Id)
                {
                    ReadFacts = ControllerFacts,
                    ActiveText = T("Optimised"),
                    UnavailableText = T("No USB controller is plugged in with a cable."),
                },
                new PresetCardViewModel(cards, engine, "keyboard",
                    T("Optimise USB for keyboard & mouse"),
                    T("Stops Windows putting your wired keyboard and mouse to sleep, which helps if one drops out. The polling rate doesn't change."),
                    keyboardMouse.Id)
                {
                    ReadFacts = KeyboardMouseFacts,
                    ActiveText = T("Optimised"),
                    UnavailableText = T("No USB keyboard or mouse is plugged in with a cable."),
                },
            ]);
    }

    /// <summary>
    /// Both cards drive the same tweak id. Options picks which variant ("desktop" or "laptop") is
    /// applied, and RevertFirst = [id] undoes whichever variant is in place first. The laptop flag
    /// affects only the Desktop card, by setting its BlockedReason.
    /// </summary>
    public static PresetGroupViewModel NvidiaProfiles(TweakCardStore cards, TweakEngine engine, bool laptop)
    {
        ArgumentNullException.ThrowIfNull(engine);
        var id = GpuTweaks.ProfilePreset.Id;

        // Which preset is applied, read from the engine's outstanding targets:
        // unknown when neither is.
        PresetFacts Facts(string preset)
        {
            // Reads the engine's outstanding targets for the shared id at load time, so the answer
            // follows the latest apply or revert.
            var applied = NvidiaProfilePresetTweak.AppliedPreset(engine.OutstandingTargets(id));
            // Three-way result: null when no preset is recognised, otherwise whether it matches
            // this card. With "laptop" applied, the Desktop card gets false and the Laptop card
            // true. The ratings list is empty; only the applied flag is reported.
            return new PresetFacts([], applied is null ? null : applied == preset);
        }
        PresetFacts DesktopFacts() => Facts("desktop");
        PresetFacts LaptopFacts() => Facts("laptop");

        return new PresetGroupViewModel(
            infoIcon: "circle-question-mark",
            infoTitle: T("What is an NVIDIA profile?"),
            infoText: T("Changes a few of NVIDIA Control Panel's global 3D settings, used by games without their own. Your NVIDIA profiles are backed up first, and one preset is set at a time."),
            presets:
            [
                new PresetCardViewModel(cards, engine, "monitor",
                    T("Combo's Desktop NVIDIA profile"),
                    T("Low latency mode on, maximum performance and an unlimited shader cache. Clocks stay up in games, so the card uses more power."),
                    id)
                {
                    // A desktop-only setting: clocking the card up on a battery-powered laptop drains it.
                    Options = new Dictionary<TweakId, string> { [id] = "desktop" },
                    RevertFirst = [id],
                    ReadFacts = DesktopFacts,
                    Ratings =
                    [
                        new PresetRating("zap", T("Performance & low latency"), 4),
                        new PresetRating("thermometer", T("Power use & temperature"), 3),
                    ],
                    BlockedReason = laptop ? T("For desktop PCs: on a laptop it drains the battery and heats the laptop up. Use the Laptop profile.") : null,
                    UnavailableText = T("NVIDIA's settings couldn't be reached: install NVIDIA's driver first."),
                },
                new PresetCardViewModel(cards, engine, "laptop",
                    T("Combo's Laptop NVIDIA profile"),
                    T("Low latency mode on only. Power management stays at NVIDIA's default, so battery life and temperatures don't change."),
                    id)
                {
                    Options = new Dictionary<TweakId, string> { [id] = "laptop" },
                    RevertFirst = [id],
                    ReadFacts = LaptopFacts,
                    Ratings =
                    [
                        new PresetRating("zap", T("Performance & low latency"), 3),
                        new PresetRating("thermometer", T("Power use & temperature"), 5),
                    ],
                    UnavailableText = T("NVIDIA's settings couldn't be reached: install NVIDIA's driver first."),
                },
            ]);
    }

    public static PresetGroupViewModel AdapterPresets(TweakCardStore cards, TweakEngine engine, Services.ISystemSnapshot system)
    {
        ArgumentNullException.ThrowIfNull(engine);
        // Both are checked here because the Facts function below uses them only when a card loads.
        ArgumentNullException.ThrowIfNull(system);

        PresetFacts Facts(Core.SystemModel.AdapterKind kind)
        {
            // Read from the snapshot's current state on every load rather than captured now, so a
            // change of adapter shows after the next reload.
            var adapters = system.Current.Network;
            // The ?. operators turn a missing network section into a null adapter, which leads to
            // the empty facts below.
            var adapter = kind == Core.SystemModel.AdapterKind.WiFi ? adapters?.PrimaryWifi : adapters?.PrimaryEthernet;
            if (adapter is null)
            {
                // No primary adapter of this kind: the card gets no fact rows at all, not a row
                // saying nothing was found.
                return new PresetFacts([]);
            }
            // Driver details come from the machine's registry for this adapter and may be null.
            var driver = Core.Hardware.AdapterDriver.Read(engine.Machine.Registry, adapter);

            // The driver row reads "Not known" when there is no driver or no version, the version
            // alone when the provider is missing, and "version (provider)" when both are known.
            return new PresetFacts([
                new PresetRating(kind == Core.SystemModel.AdapterKind.WiFi ? "wifi" : "ethernet-port",
                    T("Adapter"), 0, DeviceNames.Plain(adapter.Description)),
                new PresetRating("cog", T("Driver"), 0,
                    driver?.Version is null ? T("Not known")
                    : driver.Provider is null ? driver.Version
                    : $"{driver.Version} ({driver.Provider})"),
            ]);
        }
        // Same shape as the USB wrappers: each card's ReadFacts is bound to one adapter kind.
        PresetFacts WifiFacts() => Facts(Core.SystemModel.AdapterKind.WiFi);
        PresetFacts EthernetFacts() => Facts(Core.SystemModel.AdapterKind.Ethernet);

        return new PresetGroupViewModel(
            infoIcon: "wrench",
            infoTitle: T("How it works"),
            infoText: T("Turns off power saving on the adapter your internet uses, so it stops adding delay spikes. The connection drops for a few seconds while it restarts. It can't lower your ping to the game server."),
            presets:
            [
                new PresetCardViewModel(cards, engine, "wifi",
                    T("Optimise Wi-Fi adapter"),
                    T("Wi-Fi power saving off while plugged in, the lowest roaming aggressiveness, and on Intel and Killer adapters MIMO power save (No SMPS) and U-APSD off."),
                    AdapterTweaks.WifiPowerSavingOff.Id,
                    AdapterTweaks.WifiRoamingLowest.Id,
                    AdapterTweaks.WifiMimoPowerSaveOff.Id,
                    AdapterTweaks.WifiUapsdOff.Id)
                {
                    // The Wi-Fi card covers four tweak ids and the Ethernet card two; both share
                    // the same ActiveText and InactiveText.
                    ReadFacts = WifiFacts,
                    ActiveText = T("Optimised"),
                    InactiveText = T("Not optimised"),
                    UnavailableText = T("Your internet doesn't go through Wi-Fi."),
                },
                new PresetCardViewModel(cards, engine, "ethernet-port",
                    T("Optimise Ethernet adapter"),
                    T("Ethernet power saving and Energy Efficient Ethernet off, so the link doesn't doze between bursts of traffic."),
                    AdapterTweaks.AdapterPowerSavingOff.Id,
                    AdapterTweaks.EnergyEfficientEthernetOff.Id)
                {
                    ReadFacts = EthernetFacts,
                    ActiveText = T("Optimised"),
                    InactiveText = T("Not optimised"),
                    UnavailableText = T("Your internet doesn't go through a network cable."),
                },
            ]);
    }

    /// <summary>Every tweak a group's presets can change.</summary>
    public static IReadOnlySet<TweakId> Members(PresetGroupViewModel group)
    {
        ArgumentNullException.ThrowIfNull(group);
        // Deduplicates into a set, so the NVIDIA group yields a single member although both of its
        // cards list the shared id.
        return group.Presets.SelectMany(p => p.Tweaks).ToHashSet();
    }
}
