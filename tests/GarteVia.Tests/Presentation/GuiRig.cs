using GarteVia.Core.Abstractions;
using GarteVia.Core.Actions;
using GarteVia.Core.Engine;
using GarteVia.Core.Journal;
using GarteVia.Core.Licensing;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Presentation;
using GarteVia.Presentation.Cards;
using GarteVia.Presentation.Services;
using GarteVia.Tests.Fakes;

namespace GarteVia.Tests.Presentation;

/// <summary>What GuiComposition builds before the pages (settings, runner, presenter, the card store), over an engine
/// whose Windows-facing parts are fakes. The licence is this build's own, so everything runs as Free.</summary>
internal sealed class GuiRig
{
    public static readonly RegistryPath Key = RegistryPath.Parse(@"HKLM\SOFTWARE\GarteViaTest");

    private readonly ITweak[] _tweaks;
    private readonly FakeEngineSeams _seams = new();

    public FakeMachine Machine { get; }
    public MemoryAppDataStore Store { get; }
    public AppPaths Paths { get; } = new(new FakeKnownFolders());
    public FakeDesktop Desktop { get; } = new(GamingDesktop.Facts);
    public FakeClock Time { get; } = new();
    public LicenceService Licence { get; }
    public TweakEngine Engine { get; }
    public SettingsStore Settings { get; }
    public TweakCardStore Cards { get; }

    public GuiRig(params ITweak[] tweaks) : this(new(), new(), tweaks) { }

    private GuiRig(FakeMachine machine, MemoryAppDataStore store, ITweak[] tweaks)
    {
        (Machine, Store, _tweaks) = (machine, store, tweaks);
        Licence = LicenceService.ForThisBuild(Store, Paths, TimeProvider.System);
        Engine = NewEngine(_seams);
        Settings = new SettingsStore(Store, Paths);
        Cards = new TweakCardStore(Engine, Desktop, new OperationRunner(), Licence, new ResultPresenter(Desktop),
            new ExtremeTweaksSetting(Settings, Engine), new ExperimentalTweaksSetting(Settings));
    }

    /// <summary>The app opened again on this rig's PC and data, with <paramref name="tweaks"/> as its catalogue.</summary>
    public GuiRig Reopen(params ITweak[] tweaks) => new(Machine, Store, tweaks);

    /// <summary>The command line's engines over this rig's PC and data, as CliEngines builds them; <paramref name="system"/>
    /// is what the command line reads of the PC (this rig's desktop unless given).</summary>
    public FakeEngines Cli(SystemInfo? system = null) => new(NewEngine, system ?? Desktop.Current!);

    private TweakEngine NewEngine(IConfirmationService confirmations) => new(new EngineDependencies(_tweaks, () => Desktop.Current!,
        Machine, Machine, new JournalStore(Store, Paths, TimeProvider.System), _seams, confirmations, _seams, Licence, _seams,
        TimeProvider.System, "S-1-5-21-1"));

    /// <summary>The whole window's view models, as GuiComposition.Build composes them over this rig's engine;
    /// <paramref name="with"/> changes the services the test needs.</summary>
    public ShellViewModel Shell(Func<GuiServices, GuiServices>? with = null)
    {
        var s = new GuiServices(Desktop, Desktop, Desktop, Desktop, Desktop, Store, Paths,
            TimeProvider.System, Licence, Desktop, Desktop, new FakeUdpExchange(new FakeClock(), []),
            new OneWayActions([], new NetworkRepairAction(Desktop, Desktop, () => Desktop.Current!, TimeProvider.System), new WinsockResetAction(Desktop)),
            Desktop, new FakeKnownFolders());
        return GuiComposition.Build(Engine, with?.Invoke(s) ?? s);
    }

    /// <summary>A registry tweak on General › Core that writes 0 over the value <paramref name="name"/> (and over each
    /// of <paramref name="more"/>).</summary>
    public static RegistryTweak Tweak(string name, Risk risk, params string[] more) => new()
    {
        Id = TweakId.Parse("gen.test-" + name.ToLowerInvariant()),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralCore,
        Name = name,
        ShortDescription = name,
        Details = new TweakDetails("", "", "", []),
        Impact = Impact.Small,
        Risk = risk,
        Values = [.. more.Prepend(name).Select(v => RegistryTweak.DWord(Key.ToString(), v, 0))],
    };
}
