using GarteVia.Core.Abstractions;
using GarteVia.Core.Actions;
using GarteVia.Core.Engine;
using GarteVia.Core.Journal;
using GarteVia.Core.Licensing;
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

    public FakeMachine Machine { get; } = new();
    public MemoryAppDataStore Store { get; } = new();
    public AppPaths Paths { get; } = new(new FakeKnownFolders());
    public FakeDesktop Desktop { get; } = new(GamingDesktop.Facts);
    public FakeClock Time { get; } = new();
    public LicenceService Licence { get; }
    public TweakEngine Engine { get; }
    public SettingsStore Settings { get; }
    public TweakCardStore Cards { get; }

    public GuiRig(params ITweak[] tweaks)
    {
        var seams = new FakeEngineSeams();
        Licence = LicenceService.ForThisBuild(Store, Paths, TimeProvider.System);
        Engine = new TweakEngine(new EngineDependencies(tweaks, () => Desktop.Current!, Machine, Machine,
            new JournalStore(Store, Paths, TimeProvider.System), seams, seams, seams, Licence, seams, TimeProvider.System, "S-1-5-21-1"));
        Settings = new SettingsStore(Store, Paths);
        Cards = new TweakCardStore(Engine, Desktop, new OperationRunner(), Licence, new ResultPresenter(Desktop),
            new ExtremeTweaksSetting(Settings, Engine), new ExperimentalTweaksSetting(Settings));
    }

    /// <summary>The whole window's view models, as GuiComposition.Build composes them over this rig's engine;
    /// <paramref name="with"/> adds the optional seams a test needs.</summary>
    public ShellViewModel Shell(Func<GuiServices, GuiServices>? with = null) => GuiComposition.Build(Engine, (with ?? (s => s))(new GuiServices(Desktop, Desktop, Desktop, Desktop, Desktop, Store, Paths,
        TimeProvider.System, Licence, Desktop, Desktop, new FakeUdpExchange(new FakeClock(), []),
        new OneWayActions([], new NetworkRepairAction(Desktop, Desktop, () => Desktop.Current!, TimeProvider.System), new WinsockResetAction(Desktop)),
        Desktop, new FakeKnownFolders())));

    /// <summary>A registry tweak on General › Core that writes 0 over the value <paramref name="name"/>.</summary>
    public static RegistryTweak Tweak(string name, Risk risk) => new()
    {
        Id = TweakId.Parse("gen.test-" + name.ToLowerInvariant()),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralCore,
        Name = name,
        ShortDescription = name,
        Details = new TweakDetails("", "", "", []),
        Impact = Impact.Small,
        Risk = risk,
        Values = [RegistryTweak.DWord(Key.ToString(), name, 0)],
    };
}
