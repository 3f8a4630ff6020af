/*
 * Works through the save lifecycle on disk: the M5 store with profile safety attached, M6
 * settlement and M7 commands. M6 settlement saves a battle result first as a receipt and then as
 * rewards. M7 covers test crystal claims, summons and team changes. Slot owns a temporary data
 * path and rebuilds location, store and safety in that order, which is how a restart is simulated.
 * Decode and Primary rebuild session and meta state from the files, so assertions check what
 * actually reached disk. Some tests block a save with a directory at the candidate file's path,
 * then delete it to retry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Persistence;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.Session;
using IxlaLix.Tactics.Summon;
using Xunit;
using static IxlaLix.Tactics.Tests.Fixtures;

namespace IxlaLix.Tactics.Tests;

/// <summary>
/// The local save store, battle settlement and summon/team transactions of 010, without the player, on a
/// real save slot in a temporary directory, joined the way ApplicationRoot joins them (QA location → store
/// → attached safety).
/// </summary>
public class LifecycleTests
{
    /// <summary>A persistentDataPath under the temp dir; Open() boots (or reboots) the QA slot like ApplicationRoot.</summary>
    sealed class Slot : IDisposable
    {
        /// <summary>
        /// Each Slot gets its own root, and Dispose deletes the whole tree.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "ixlalix-tests-" + Guid.NewGuid().ToString("N"));
        public AlphaProfileLocation Location;
        public AlphaProfileSafety Safety;
        public M5LocalSaveStore Store;

        /// <summary>
        /// The previous safety is disposed before a new one is built for the same directory, as on
        /// a restart, and the store only gets safety checks once AttachSafety runs.
        /// </summary>
        public Slot Open(string persistentDataPath = null)
        {
            Safety?.Dispose();
            Location = new AlphaProfileLocation(persistentDataPath ?? Root, isQa: true);
            Store = new M5LocalSaveStore(Location.DirectoryPath);
            Safety = new AlphaProfileSafety(Location.DirectoryPath, Validate, "catalog.test", "0.1.0/test",
                Location.RequiresComplete, Location.ChoiceRequired, Location.SelectionError);
            Store.AttachSafety(Safety);
            return this;
        }

        /// <summary>
        /// Returns null on success and the store's error text on failure, so Assert.Null on it
        /// means the save went through.
        /// </summary>
        public string Save(M5SaveEnvelopeDto envelope) => Store.Save(envelope, out _, out string error) ? null : error;

        /// <summary>
        /// Takes the text of every file under Root except the .safety.lock file, so a test can
        /// prove a refused open left the files alone.
        /// </summary>
        public Dictionary<string, string> Files() => Directory.Exists(Root)
            ? Directory.GetFiles(Root, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".safety.lock"))
                .ToDictionary(f => f, File.ReadAllText)
            : new Dictionary<string, string>();

        public void Dispose()
        {
            Safety?.Dispose();
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
        }
    }

    /// <summary>The content check ApplicationRoot gives the safety: the save must rebuild on the canonical session.</summary>
    static string Validate(M5SaveEnvelopeDto envelope)
    {
        // An empty string means the envelope rebuilt; any exception becomes its message.
        try { M5SessionPersistence.Reconstruct(NewSession(), envelope); return string.Empty; }
        catch (Exception exception) { return exception.Message; }
    }

    /// <summary>
    /// Crystals default to 0, and gold is the value tests change to tell saves apart.
    /// </summary>
    static M5SaveEnvelopeDto Envelope(M3ApplicationSession session, long gold, long crystals = 0) =>
        M5SessionPersistence.Capture(session, new M5MetaState(ProfileId, gold, crystals));

    static (M3ApplicationSession Session, M5MetaState Meta) Decode(string payload)
    {
        // The decoder's error is the failure message, so a bad file explains itself.
        Assert.True(new M5JsonSaveCodec().TryDecode(payload, out var envelope, out string error), error);
        return (M5SessionPersistence.Reconstruct(NewSession(), envelope), M5SessionPersistence.ReadMeta(envelope));
    }

    static (M3ApplicationSession Session, M5MetaState Meta) Primary(Slot slot) => Decode(File.ReadAllText(slot.Store.PrimaryPath));

    // ---- M5 local save store ----

    [Fact]
    public void SaveKeepsThePreviousPrimaryAsBackupAndSnapshotAndReloadsAfterRestart()
    {
        using var slot = new Slot().Open();
        Assert.Null(slot.Save(Envelope(NewSession(), 10)));
        string first = File.ReadAllText(slot.Store.PrimaryPath);
        // The second save must keep the first text as the backup and as a verified snapshot; the
        // third has identical text, so nothing is written.
        Assert.Null(slot.Save(Envelope(NewSession(), 20)));
        Assert.True(slot.Store.Save(Envelope(NewSession(), 20), out bool wrote, out _));

        Assert.False(wrote); // identical text is not written again
        // Only the saves with gold 10 and the first 20 count as writes.
        Assert.Equal(2, slot.Store.WriteCount);
        Assert.Equal(first, File.ReadAllText(slot.Store.BackupPath));
        // Exactly one snapshot directory exists, taken before the first primary was overwritten.
        string snapshot = Assert.Single(Directory.GetDirectories(slot.Safety.BackupRoot));
        Assert.Equal(first, File.ReadAllText(Path.Combine(snapshot, "profile-v1.json"))); // verified copy before overwriting
        Assert.True(File.Exists(Path.Combine(slot.Store.DirectoryPath, AlphaProfileSafety.CompleteFileName)));

        slot.Open(); // restart: the slot now exists and must carry its completion marker
        Assert.True(slot.Location.RequiresComplete);
        // The validator accepts only envelopes that rebuild on the canonical session.
        var load = slot.Store.Load(envelope => Validate(envelope).Length == 0);
        Assert.Equal((M5SaveLoadKind.Primary, M5SaveFailureReason.None), (load.Kind, load.FailureReason));
        Assert.Equal(20L, M5SessionPersistence.ReadMeta(load.Envelope).Gold);
    }

    [Fact]
    public void CorruptPrimaryIsQuarantinedAndRepublishedFromTheBackup()
    {
        using var slot = new Slot();
        var store = new M5LocalSaveStore(slot.Root); // the store's own recovery (no safety attached)
        Assert.True(store.Save(Envelope(NewSession(), 10), out _, out _));
        Assert.True(store.Save(Envelope(NewSession(), 20), out _, out _));
        // JSON cut off mid-object, so it cannot decode.
        const string corrupt = "{\"schemaVersion\":4,\"profileId\":";
        File.WriteAllText(store.PrimaryPath, corrupt);

        // Load must fall back to the backup with gold 10, write it back as primary, and keep the
        // bad text beside it with a .corrupt suffix.
        var load = store.Load();

        Assert.Equal(M5SaveLoadKind.RecoveredBackup, load.Kind);
        Assert.Equal(10L, M5SessionPersistence.ReadMeta(load.Envelope).Gold);
        Assert.Equal(10L, Decode(File.ReadAllText(store.PrimaryPath)).Meta.Gold);
        Assert.Equal(corrupt, File.ReadAllText(store.PrimaryPath + ".corrupt"));
        // A fresh store then loads the republished primary as a normal primary.
        Assert.Equal(M5SaveLoadKind.Primary, new M5LocalSaveStore(slot.Root).Load().Kind);
    }

    [Theory]
    [InlineData("symlink", M5SaveLoadKind.StorageUnavailable, M5SaveFailureReason.IoFailure)]
    [InlineData("corrupt", M5SaveLoadKind.StorageUnavailable, M5SaveFailureReason.InvalidPayload)]
    [InlineData("newer", M5SaveLoadKind.UnsupportedSaveVersion, M5SaveFailureReason.UnsupportedSaveVersion)]
    [InlineData("incomplete", M5SaveLoadKind.StorageUnavailable, M5SaveFailureReason.ExplicitRecoveryRequired)]
    [InlineData("choice", M5SaveLoadKind.StorageUnavailable, M5SaveFailureReason.ProfileChoiceRequired)]
    public void ProfileSafetyRefusesTheSlotWithoutTouchingItsFiles(string setup, M5SaveLoadKind kind, M5SaveFailureReason reason)
    {
        using var slot = new Slot();
        string dataPath = slot.Root;
        // The data path is a link to a real folder; the location must refuse it and require a
        // profile choice with a selection error.
        if (setup == "symlink")
        {
            Directory.CreateDirectory(Path.Combine(slot.Root, "real"));
            dataPath = Path.Combine(slot.Root, "linked");
            Directory.CreateSymbolicLink(dataPath, Path.Combine(slot.Root, "real"));
        }
        else if (setup == "corrupt" || setup == "newer")
        {
            slot.Open();
            Assert.Null(slot.Save(Envelope(NewSession(), 10)));
            Assert.Null(slot.Save(Envelope(NewSession(), 20)));
            string primary = File.ReadAllText(slot.Store.PrimaryPath);
            // newer raises the schema version from 4 to 5; corrupt replaces the whole text with a
            // lone brace.
            File.WriteAllText(slot.Store.PrimaryPath, setup == "newer" ? primary.Replace("\"schemaVersion\":4", "\"schemaVersion\":5") : "{");
        }
        else // a valid primary in a QA slot without completion marker, or in the production LocalSave only
        {
            string directory = new AlphaProfileLocation(slot.Root, isQa: setup == "incomplete").DirectoryPath;
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, M5LocalSaveStore.PrimaryFileName), new M5JsonSaveCodec().Encode(Envelope(NewSession(), 5)));
        }
        // The files are read before safety opens and must be identical after both the load and the
        // save attempt.
        var before = slot.Files();

        slot.Open(dataPath);
        var load = slot.Store.Load(envelope => true);
        // A save with gold 99 must fail too, leaving the load's reason as the last write failure.
        bool saved = slot.Store.Save(Envelope(NewSession(), 99), out _, out string error);

        Assert.Equal((kind, reason), (load.Kind, load.FailureReason));
        Assert.Null(load.Envelope);
        Assert.False(saved);
        Assert.Equal(reason, slot.Store.LastWriteFailureReason);
        Assert.NotEmpty(error);
        Assert.Equal(before, slot.Files());
        Assert.Equal(setup == "symlink" || setup == "choice", slot.Location.ChoiceRequired);
        if (setup == "symlink") Assert.NotEmpty(slot.Location.SelectionError);
    }

    // ---- M6 settlement coordinator ----

    /// <summary>A booted slot holding a launched act.1 run, its coordinator and the battle bound to it.</summary>
    static (M6SettlementCoordinator Coordinator, BattleRunContext Context, CombatState Battle) Launch(Slot slot, Func<M5SaveEnvelopeDto, string> save)
    {
        // A boot save and then a save of the prepared act.1 run: two writes exist before
        // settlement begins.
        var meta = new M5MetaState(ProfileId, 0, 0);
        Assert.Null(slot.Save(M5SessionPersistence.Capture(NewSession(), meta)));
        var run = M6BattleRunPreparation.Prepare(NewSession(), Activities, Act1, Template, Identities);
        Assert.Null(slot.Save(M5SessionPersistence.Capture(run.Session, meta)));
        // The coordinator saves through the given delegate and reads back the committed primary,
        // and its affix delegate always returns AgiAffix.
        var coordinator = new M6SettlementCoordinator(run.Session, meta, Activities, Rewards, _ => AgiAffix, save, slot.Store.ReadCommittedPrimary);
        var battle = new CombatState(run.Context.BattleStart.Snapshot);
        Assert.True(coordinator.BindBattle(run.Context, battle));
        // The battle must end in a player win so that a victory is settled.
        Assert.Equal(CombatTeam.Player, Fight(battle).WinningTeam);
        return (coordinator, run.Context, battle);
    }

    [Fact]
    public void VictoryIsSavedAsAReceiptFirstThenAsRewards()
    {
        using var slot = new Slot().Open();
        var (coordinator, context, battle) = Launch(slot, slot.Save);

        // Settlement writes twice: first a receipt with no rewards, then the rewards with the
        // receipt consumed.
        Assert.True(coordinator.AcceptTerminal(context, battle, battle.Result));

        Assert.Equal((M6SettlementPhase.Committed, "REWARDS SAVED"), (coordinator.Status.Phase, coordinator.Status.Detail));
        Assert.Equal(4, slot.Store.WriteCount); // boot, launch, receipt, rewards
        // After the reward write, the backup holds the receipt-only save: receipt unresolved, gold
        // 0.
        var receiptOnly = Decode(File.ReadAllText(slot.Store.BackupPath));
        Assert.Equal((TerminalSettlementReceiptState.Unresolved, 0L), (receiptOnly.Session.M6State.TerminalReceipt.State, receiptOnly.Meta.Gold));
        var saved = Primary(slot);
        Assert.Equal((TerminalSettlementReceiptState.Consumed, 75L), (saved.Session.M6State.TerminalReceipt.State, saved.Meta.Gold));
        Assert.True(saved.Session.EquipmentState.Inventory.TryGet(new OwnedEquipmentId("eq.reward.1"), out _));
        Assert.All(saved.Session.Roster.Units, u => Assert.Equal(450L, u.TotalExperience));
        Assert.Equal(ActivityAvailability.Available, Activities.GetAvailability(Act2, saved.Session.M6State.ActivityProgress));
        Assert.False(coordinator.AcceptTerminal(context, battle, battle.Result)); // a result settles once
        Assert.Equal(4, slot.Store.WriteCount);
    }

    [Fact]
    public void FailedRewardSaveLeavesADurableReceiptThatRetryFinishesAfterRestart()
    {
        using var slot = new Slot().Open();
        // A directory at this path leaves the store unable to write its candidate file.
        string blocker = Path.Combine(slot.Store.DirectoryPath, "profile-v1.candidate.json");
        int saves = 0;
        var (coordinator, context, battle) = Launch(slot, envelope =>
        {
            // Only the coordinator calls this delegate, so its first call is the receipt, which
            // succeeds, and its second is the rewards.
            if (++saves == 2) Directory.CreateDirectory(blocker); // the reward write cannot create its candidate file
            return slot.Save(envelope);
        });

        Assert.False(coordinator.AcceptTerminal(context, battle, battle.Result));

        Assert.Equal(M6SettlementPhase.RetryRequired, coordinator.Status.Phase);
        Assert.StartsWith("REWARD SAVE FAILED", coordinator.Status.Detail);
        // In-memory gold stays 0 because rewards are not applied when their save fails.
        Assert.Equal(0L, coordinator.Meta.Gold);
        var durable = Primary(slot);
        Assert.Equal((TerminalSettlementReceiptState.Unresolved, 0L), (durable.Session.M6State.TerminalReceipt.State, durable.Meta.Gold));

        Directory.Delete(blocker);
        slot.Open(); // boot finds the unresolved receipt and retries it (ApplicationRoot.InitializePersistence)
        var load = slot.Store.Load(envelope => Validate(envelope).Length == 0);
        Assert.Equal(M5SaveLoadKind.Primary, load.Kind);
        // A new coordinator built from the reloaded save finds the unresolved receipt, and Retry
        // settles it with the same reward item.
        var resumed = new M6SettlementCoordinator(M5SessionPersistence.Reconstruct(NewSession(), load.Envelope),
            M5SessionPersistence.ReadMeta(load.Envelope), Activities, Rewards, _ => AgiAffix, slot.Save, slot.Store.ReadCommittedPrimary);
        Assert.True(resumed.Retry());

        Assert.Equal(M6SettlementPhase.Committed, resumed.Status.Phase);
        Assert.Equal("eq.reward.1", resumed.Status.Summary.EquipmentGrantedId);
        var settled = Primary(slot);
        Assert.Equal((TerminalSettlementReceiptState.Consumed, 75L), (settled.Session.M6State.TerminalReceipt.State, settled.Meta.Gold));
    }

    // ---- M7 transaction coordinator ----

    [Fact]
    public void ClaimSummonAndTeamChangeArePublishedOnlyOnceDurable()
    {
        using var slot = new Slot().Open();
        var meta = new M5MetaState(ProfileId, 0, 0);
        Assert.Null(slot.Save(M5SessionPersistence.Capture(NewSession(), meta)));
        // The draw delegate always returns 3, so the summon outcome is the same on every run;
        // using disposes the coordinator.
        using var m7 = new M7TransactionCoordinator(NewSession(), meta, slot.Store, Banner(), () => 3UL);

        Assert.Equal(M7CommandStatus.Committed, m7.TryClaimTestCrystals().Status);
        Assert.Equal(1200L, Primary(slot).Meta.Crystals);
        Assert.True(Primary(slot).Session.M7State.TestGrantConsumed);
        Assert.Equal(M7CommandStatus.Unchanged, m7.TryClaimTestCrystals().Status); // one TEST grant per save

        // The intent token ties the summon to one request, so sending the same token again returns
        // the first operation instead of drawing again.
        string intent = m7.GetSnapshot().IntentToken;
        var summon = m7.TrySummon(M7SummonPolicy.BannerId, intent);
        Assert.Equal(M7CommandStatus.Committed, summon.Status);
        var afterSummon = Primary(slot);
        var receipt = afterSummon.Session.M7State.LastReceipt;
        // A draw costs 100, so 1200 − 100 = 1100, and the new unit brings the roster to 3.
        Assert.Equal((WindId, SummonOutcomeKind.NewOwnedUnit, 1100L, 3), (receipt.OutcomeDefinitionId.Value, receipt.OutcomeKind, afterSummon.Meta.Crystals, afterSummon.Session.Roster.Count));
        Assert.Equal(summon.CommittedOperationId, receipt.OperationId);
        Assert.Equal(summon.CommittedOperationId, m7.TrySummon(M7SummonPolicy.BannerId, intent).CommittedOperationId); // replayed intent: no second draw
        Assert.Equal(1100L, Primary(slot).Meta.Crystals);
        Assert.Equal(M7CommandStatus.MutationBlocked, m7.TrySetTeam(receipt.NewOwnedUnitId, A).Status); // result not yet acknowledged

        // Acknowledging changes no saved data, so it returns Unchanged, but it unblocks team
        // changes.
        Assert.Equal(M7CommandStatus.Unchanged, m7.TryAcknowledge(summon.CommittedOperationId).Status);
        Assert.Equal(M7CommandStatus.Committed, m7.TrySetTeam(receipt.NewOwnedUnitId, A).Status);
        Assert.Equal(new[] { receipt.NewOwnedUnitId, A }, Primary(slot).Session.SelectedOwnedUnitIds);
        // The same unit in both slots is refused as an invalid selection.
        Assert.Equal(M7CommandStatus.InvalidSelection, m7.TrySetTeam(A, A).Status);
    }
}
