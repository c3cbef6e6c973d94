using GarteVia.Core.Abstractions;
using GarteVia.Core.Engine;
using GarteVia.Core.Journal;
using GarteVia.Core.Tweaks;
using GarteVia.Tests.Fakes;
using GarteVia.Tests.Presentation;

namespace GarteVia.Tests.Engine;

public class TweakEngineTests
{
    private static readonly RegistryPath Key = GuiRig.Key;

    // The PC and data each test opens its engine on, with the tweak it needs (GuiRig.Reopen).
    private readonly GuiRig _rig = new();

    public TweakEngineTests()
    {
        _rig.Machine.SetValue(Key, "First", new RegistryValue.DWord(1));
        _rig.Machine.SetValue(Key, "Second", new RegistryValue.DWord(1));
    }

    private FakeMachine Machine => _rig.Machine;

    private static async Task<EngineRunResult> ApplyAsync(TweakEngine engine, ITweak tweak) => await engine.ExecuteAsync(
        await engine.PlanApplyAsync(new ApplyRequest([tweak.Id]), default), ExecuteOptions.Default, null, default);

    private List<JournalOperation> Journal() =>
        [.. new JournalStore(_rig.Store, _rig.Paths, TimeProvider.System).LoadAll().Files.SelectMany(f => f.Document.Operations)];

    [Fact]
    public async Task Applying_a_registry_tweak_journals_it_and_undo_puts_the_original_back()
    {
        var tweak = GuiRig.Tweak("First", Risk.Safe);
        var engine = _rig.Reopen(tweak).Engine;

        Assert.Equal(EngineRunStatus.Completed, (await ApplyAsync(engine, tweak)).Status);
        Assert.Equal(new RegistryValue.DWord(0), Machine[Key, "First"]);
        var applied = Assert.Single(Journal());
        Assert.Equal((OperationType.Apply, OperationState.Completed), (applied.Type, applied.State));
        Assert.Equal(EntryState.Applied, Assert.Single(applied.Entries).State);

        var undone = await engine.ExecuteAsync(await engine.PlanRevertAsync(RevertRequest.For(tweak.Id), default), ExecuteOptions.Default, null, default);

        Assert.Equal(EngineRunStatus.Completed, undone.Status);
        Assert.Equal(new RegistryValue.DWord(1), Machine[Key, "First"]);
        Assert.Equal([OperationType.Apply, OperationType.Revert], Journal().Select(o => o.Type));
        Assert.Equal(EntryState.Reverted, Journal()[0].Entries[0].State);
        Assert.Empty(engine.TweaksWithUndo());
    }

    [Fact]
    public async Task A_failed_change_rolls_back_what_the_run_already_did()
    {
        var tweak = GuiRig.Tweak("First", Risk.Safe, "Second");
        Machine.FailOn = ("Second", new UnauthorizedAccessException("Access is denied."));

        var result = await ApplyAsync(_rig.Reopen(tweak).Engine, tweak);

        Assert.Equal(OutcomeKind.Failed, Assert.Single(result.Outcomes).Kind);
        Assert.Equal(new RegistryValue.DWord(1), Machine[Key, "First"]);
        var op = Assert.Single(Journal());
        Assert.Equal(OperationState.RolledBack, op.State);
        Assert.All(op.Entries, e => Assert.Equal(EntryState.RolledBack, e.State));
    }

    [Fact]
    public async Task An_interrupted_run_is_offered_for_recovery()
    {
        var tweak = GuiRig.Tweak("First", Risk.Safe, "Second");
        Machine.FailOn = ("Second", new OperationCanceledException());
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ApplyAsync(_rig.Reopen(tweak).Engine, tweak));
        Machine.FailOn = null;

        // The next start finds the half-done change and offers to settle it.
        var engine = _rig.Reopen(tweak).Engine;
        var report = await engine.GetRecoveryStateAsync(default);
        Assert.Equal(tweak.Name, Assert.Single(report.Items).Name);
        Assert.Equal(EngineRunStatus.RecoveryPending, (await ApplyAsync(engine, tweak)).Status);

        Assert.Equal(EngineRunStatus.Completed, (await engine.RecoverAsync(RecoveryChoice.RestoreOriginal, default)).Status);
        Assert.Equal(new RegistryValue.DWord(1), Machine[Key, "First"]);
        Assert.False((await engine.GetRecoveryStateAsync(default)).IsNeeded);
    }
}
