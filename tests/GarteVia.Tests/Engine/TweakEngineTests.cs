using GarteVia.Core.Abstractions;
using GarteVia.Core.Engine;
using GarteVia.Core.Journal;
using GarteVia.Core.Licensing;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Tests.Fakes;

namespace GarteVia.Tests.Engine;

public class TweakEngineTests
{
    private static readonly RegistryPath Key = RegistryPath.Parse(@"HKLM\SOFTWARE\GarteViaTest");

    private static readonly SystemInfo ThisPc = new(
        new OsInfo(22631, 0, "23H2", "Professional", true, false, false),
        new CpuInfo(CpuVendor.Intel, "CPU", 8, 16, false), [], new MemoryInfo(16UL << 30, null), FormFactor.Desktop,
        new PowerInfo(null, null, false, false), new VirtInfo(false, false, false), new SecurityInfo(false, string.Empty),
        new BootInfo(BootMode.Normal), new SessionInfo(true, false, "user", false), Architecture.X64, null);

    private readonly FakeMachine _machine = new();
    private readonly FakeEngineSeams _seams = new();
    private readonly MemoryAppDataStore _store = new();
    private readonly AppPaths _paths = new(new FakeKnownFolders());

    public TweakEngineTests()
    {
        _machine.SetValue(Key, "First", new RegistryValue.DWord(1));
        _machine.SetValue(Key, "Second", new RegistryValue.DWord(1));
    }

    private static RegistryTweak Tweak(string id, Risk risk, params string[] values) => new()
    {
        Id = TweakId.Parse(id),
        Category = TweakCategory.General,
        Name = id,
        ShortDescription = id,
        Details = new TweakDetails("", "", "", []),
        Impact = Impact.Small,
        Risk = risk,
        Values = [.. values.Select(v => RegistryTweak.DWord(Key.ToString(), v, 0))],
    };

    private TweakEngine Engine(params ITweak[] tweaks) => new(new EngineDependencies(
        tweaks, () => ThisPc, _machine, _machine, new JournalStore(_store, _paths, TimeProvider.System), _seams, _seams, _seams,
        LicenceService.ForThisBuild(_store, _paths, TimeProvider.System), _seams, TimeProvider.System, "S-1-5-21-1"));

    private async Task<EngineRunResult> ApplyAsync(TweakEngine engine, ITweak tweak) => await engine.ExecuteAsync(
        await engine.PlanApplyAsync(new ApplyRequest([tweak.Id]), default), ExecuteOptions.Default, null, default);

    private List<JournalOperation> Journal() =>
        [.. new JournalStore(_store, _paths, TimeProvider.System).LoadAll().Files.SelectMany(f => f.Document.Operations)];

    [Fact]
    public async Task Applying_a_registry_tweak_journals_it_and_undo_puts_the_original_back()
    {
        var tweak = Tweak("gen.test-first", Risk.Safe, "First");
        var engine = Engine(tweak);

        Assert.Equal(EngineRunStatus.Completed, (await ApplyAsync(engine, tweak)).Status);
        Assert.Equal(new RegistryValue.DWord(0), _machine[Key, "First"]);
        var applied = Assert.Single(Journal());
        Assert.Equal((OperationType.Apply, OperationState.Completed), (applied.Type, applied.State));
        Assert.Equal(EntryState.Applied, Assert.Single(applied.Entries).State);

        var undone = await engine.ExecuteAsync(await engine.PlanRevertAsync(RevertRequest.For(tweak.Id), default), ExecuteOptions.Default, null, default);

        Assert.Equal(EngineRunStatus.Completed, undone.Status);
        Assert.Equal(new RegistryValue.DWord(1), _machine[Key, "First"]);
        Assert.Equal([OperationType.Apply, OperationType.Revert], Journal().Select(o => o.Type));
        Assert.Equal(EntryState.Reverted, Journal()[0].Entries[0].State);
        Assert.Empty(engine.TweaksWithUndo());
    }

    [Fact]
    public async Task A_tweak_above_the_plan_is_skipped_with_RequiresPlan()
    {
        var tweak = Tweak("gen.test-moderate", Risk.Moderate, "First");
        var engine = Engine(tweak);

        var plan = await engine.PlanApplyAsync(new ApplyRequest([tweak.Id]), default);

        Assert.True(plan.IsEmpty);
        Assert.Equal(SkipReason.RequiresPlan, Assert.Single(plan.Skipped).Reason);
        Assert.Equal(EngineRunStatus.NothingToDo, (await engine.ExecuteAsync(plan, ExecuteOptions.Default, null, default)).Status);
        Assert.Equal(new RegistryValue.DWord(1), _machine[Key, "First"]);
    }

    [Fact]
    public async Task A_failed_change_rolls_back_what_the_run_already_did()
    {
        var tweak = Tweak("gen.test-both", Risk.Safe, "First", "Second");
        _machine.FailOn = ("Second", new UnauthorizedAccessException("Access is denied."));

        var result = await ApplyAsync(Engine(tweak), tweak);

        Assert.Equal(OutcomeKind.Failed, Assert.Single(result.Outcomes).Kind);
        Assert.Equal(new RegistryValue.DWord(1), _machine[Key, "First"]);
        var op = Assert.Single(Journal());
        Assert.Equal(OperationState.RolledBack, op.State);
        Assert.All(op.Entries, e => Assert.Equal(EntryState.RolledBack, e.State));
    }

    [Fact]
    public async Task An_interrupted_run_is_offered_for_recovery()
    {
        var tweak = Tweak("gen.test-both", Risk.Safe, "First", "Second");
        _machine.FailOn = ("Second", new OperationCanceledException());
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ApplyAsync(Engine(tweak), tweak));
        _machine.FailOn = null;

        // The next start finds the half-done change and offers to settle it.
        var engine = Engine(tweak);
        var report = await engine.GetRecoveryStateAsync(default);
        Assert.Equal(tweak.Name, Assert.Single(report.Items).Name);
        Assert.Equal(EngineRunStatus.RecoveryPending, (await ApplyAsync(engine, tweak)).Status);

        Assert.Equal(EngineRunStatus.Completed, (await engine.RecoverAsync(RecoveryChoice.RestoreOriginal, default)).Status);
        Assert.Equal(new RegistryValue.DWord(1), _machine[Key, "First"]);
        Assert.False((await engine.GetRecoveryStateAsync(default)).IsNeeded);
    }
}
