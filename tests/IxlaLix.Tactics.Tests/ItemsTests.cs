/*
 * Tests equipment in memory: the Equip and Unequip transactions, stat resolution, and seeded loot
 * rolls. Stat resolution adds equipped gear, affixes and reached set bonuses to base stats. Each
 * test builds its own bag of five owned items with Bag() and chains Equip calls that must be
 * accepted. It then resolves stats for A and compares them as an eight-number vector. Refusal
 * cases check that the reason is named and the input state is returned as is. For loot, a refusal
 * must also leave the random stream unread.
 */
using System;
using System.Linq;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Progression;
using Xunit;
using static IxlaLix.Tactics.Tests.Fixtures;

namespace IxlaLix.Tactics.Tests;

public class ItemsTests
{
    static readonly CombatStats Base = Stats(20, 5, 10, 4, 1, 1, 10, 4);
    /// <summary>
    /// s1 and s2 share the sword definition, but only s1 carries an AGI +2 affix; x1 names a
    /// definition the gear catalog lacks, for the missing-definition cases.
    /// </summary>
    static OwnedEquipmentState Bag() => Equipment(Item("s1", "eq.sword", new EquipmentStatModifier(EquipmentStat.AGI, 2)),
        Item("s2", "eq.sword"), Item("h1", "eq.helm"), Item("r1", "eq.ring"), Item("x1", "eq.gone"));
    /// <summary>
    /// Fails the test with the rejection reason if Equip refuses, so a chain of calls only ever
    /// continues from accepted state.
    /// </summary>
    static OwnedEquipmentState Equip(OwnedEquipmentState state, OwnedUnitId unit, string item)
    {
        var result = EquipmentTransactions.Equip(state, Roster(), unit, new OwnedEquipmentId(item), Gears);
        Assert.True(result.Accepted, result.RejectionReason.ToString());
        return result.State;
    }
    /// <summary>
    /// Null stats or sets fall back to Base and the fixture set catalog, so most tests pass only
    /// the equipment state.
    /// </summary>
    static EquipmentStatResolutionResult Resolve(OwnedEquipmentState state, CombatStats stats = null, EquipmentSetCatalog sets = null) =>
        EquipmentStatResolver.Resolve(stats ?? Base, Roster(), A, state, Gears, sets ?? SetCatalog);
    /// <summary>
    /// Puts the stats in one fixed order so a whole result can be compared as a single array.
    /// </summary>
    static int[] Vector(CombatStats s) => new[] { s.MaxHP, s.MaxMP, s.PhysicalAttack, s.MagicAttack, s.PhysicalDefense, s.MagicDefense, s.AGI, s.Movement };

    // ---- Equip and stat resolution ----

    [Fact]
    public void EquippedGearAffixesAndReachedSetBonusAddToBaseStats()
    {
        // Against Base the gear adds 6 MaxHP, 4 physical attack, 2 magic attack, 3 physical
        // defense and 2 AGI; removing the helm drops only the HP and physical defense gains,
        // together with the set bonus.
        var state = Equip(Equip(Equip(Bag(), A, "s1"), A, "h1"), A, "r1");
        Assert.Equal(new[] { 26, 5, 14, 6, 4, 1, 12, 4 }, Vector(Resolve(state).Stats));

        var unequipped = EquipmentTransactions.Unequip(state, A, EquipmentSlot.Head);
        Assert.True(unequipped.Accepted);
        Assert.Equal(new[] { 20, 5, 14, 6, 1, 1, 12, 4 }, Vector(Resolve(unequipped.State).Stats)); // one piece: no set bonus
    }

    [Fact]
    public void EquipReplacesTheSlotOccupantAndMovesAnInstanceBetweenUnits()
    {
        // Equipping s2 into the slot s1 holds replaces it: the loadout keeps only s2, and s1 is
        // left with no owner.
        var state = Equip(Equip(Bag(), A, "s1"), A, "s2");
        state.TryGetLoadout(A, out var loadout);
        Assert.Equal(new[] { "s2" }, loadout.Entries.Select(e => e.EquipmentId.Value));
        Assert.False(state.TryGetEquippedUnit(new OwnedEquipmentId("s1"), out _));

        // Equipping the same instance on B moves it, so B owns it and A's loadout is empty; one
        // instance is never on two units.
        state = Equip(state, B, "s2");
        Assert.True(state.TryGetEquippedUnit(new OwnedEquipmentId("s2"), out var owner));
        Assert.Equal(B, owner);
        state.TryGetLoadout(A, out loadout);
        Assert.Empty(loadout.Entries);
    }

    [Theory]
    [InlineData("owned.zz", "s1", EquipmentChangeRejectionReason.UnitNotOwned)]
    [InlineData("owned.a", "nope", EquipmentChangeRejectionReason.EquipmentNotOwned)]
    [InlineData("owned.a", "x1", EquipmentChangeRejectionReason.EquipmentDefinitionMissing)]
    public void EquipRefusalsNameTheirReasonAndKeepState(string unit, string item, EquipmentChangeRejectionReason reason)
    {
        var bag = Bag();
        var result = EquipmentTransactions.Equip(bag, Roster(), new OwnedUnitId(unit), new OwnedEquipmentId(item), Gears);
        Assert.Equal((false, reason), (result.Accepted, result.RejectionReason));
        // Assert.Same shows a refusal hands back the very input object, unchanged.
        Assert.Same(bag, result.State);
    }

    [Fact]
    public void UnequipRefusesUnitWithoutLoadoutAndEmptySlot()
    {
        // Only A has a loadout, so B is refused for having none, and A's head slot is refused for
        // being empty.
        var state = Equip(Bag(), A, "s1");
        Assert.Equal(EquipmentChangeRejectionReason.LoadoutNotFound, EquipmentTransactions.Unequip(state, B, EquipmentSlot.Weapon).RejectionReason);
        Assert.Equal(EquipmentChangeRejectionReason.SlotEmpty, EquipmentTransactions.Unequip(state, A, EquipmentSlot.Head).RejectionReason);
    }

    [Theory]
    [InlineData("wrongSlot", EquipmentStatResolutionFailureReason.EquipmentSlotMismatch)]
    [InlineData("noSet", EquipmentStatResolutionFailureReason.EquipmentSetDefinitionMissing)]
    [InlineData("noDefinition", EquipmentStatResolutionFailureReason.EquipmentDefinitionMissing)]
    [InlineData("overflow", EquipmentStatResolutionFailureReason.ArithmeticOverflow)]
    public void StatResolutionFailsOnInconsistentLoadouts(string fault, EquipmentStatResolutionFailureReason reason)
    {
        // Each case hand-builds a one-entry loadout for A that skips Equip's checks: x1 has no
        // definition, h1 sits in the head slot for overflow, s1 is placed in the head slot for the
        // mismatch, and the default keeps s1 in the weapon slot for the missing-set case.
        var (item, slot) = fault switch { "noDefinition" => ("x1", EquipmentSlot.Weapon), "overflow" => ("h1", EquipmentSlot.Head), "wrongSlot" => ("s1", EquipmentSlot.Head), _ => ("s1", EquipmentSlot.Weapon) };
        var state = new OwnedEquipmentState(Bag().Inventory, new[] { new EquipmentLoadout(A, new[] { new EquipmentLoadoutEntry(slot, new OwnedEquipmentId(item)) }) });
        // For overflow, MaxHP starts one below int.MaxValue, so any MaxHP gain above 1 from h1
        // overflows; for noSet, the empty catalog makes every set lookup fail.
        var result = Resolve(state, fault == "overflow" ? Stats(int.MaxValue - 1, 0, 1, 0, 0, 0, 1, 1) : null,
            fault == "noSet" ? new EquipmentSetCatalog(Array.Empty<EquipmentSetDefinition>()) : null);
        // A failed resolution reports its reason and returns null stats.
        Assert.Equal((false, reason, (CombatStats)null), (result.Succeeded, result.FailureReason, result.Stats));
    }

    // ---- A loot roll ----

    static readonly LootTable Table = new(new[]
    {
        new LootEntry(new EquipmentDefinitionId("eq.sword"), 3), new LootEntry(new EquipmentDefinitionId("eq.helm"), 1),
        new LootEntry(new EquipmentDefinitionId("eq.ring"), 2),
    });
    /// <summary>
    /// One item is rolled per id, in order, so four ids give four items named o1 to o4.
    /// </summary>
    static readonly OwnedEquipmentId[] Outputs = { new("o1"), new("o2"), new("o3"), new("o4") };

    [Fact]
    public void LootRollIsFixedForASeed()
    {
        // Seed 2 fixes the stream, so the same definitions and affixes come out on every run from
        // weights 3, 1 and 2.
        var result = LootRoller.RollMany(Table, Gears, new[] { AgiAffix, HpAffix }, Outputs, new SplitMix64(2));

        Assert.True(result.Succeeded);
        Assert.Equal(new[] { "eq.sword", "eq.helm", "eq.ring", "eq.sword" }, result.Equipment.Select(e => e.DefinitionId.Value));
        Assert.Equal(new[] { "o1", "o2", "o3", "o4" }, result.Equipment.Select(e => e.Id.Value));
        // Only AGI affix values are summed; with affix counts 1, 0, 0, 1, the first sword has one
        // AGI affix worth 1 and the last sword one worth 3.
        Assert.Equal(new[] { 1, 0, 0, 3 }, result.Equipment.Select(e => e.GeneratedAffixes.Where(a => a.Stat == EquipmentStat.AGI).Sum(a => a.Value)));
        Assert.Equal(new[] { 1, 0, 0, 1 }, result.Equipment.Select(e => e.GeneratedAffixes.Count));
    }

    [Fact]
    public void SplitMix64MatchesTheReferenceStream()
    {
        var random = new SplitMix64(0);
        Assert.Equal((535, 700), (random.NextInt(1000), random.NextInt(1000))); // 0xE220A8397B1DCDAF, 0x6E789E6AA1B965F4 mod 1000
    }

    [Theory]
    [InlineData("noIds", LootRollFailureReason.NoOutputIds)]
    [InlineData("duplicateIds", LootRollFailureReason.DuplicateOwnedEquipmentId)]
    [InlineData("unknownEntry", LootRollFailureReason.EquipmentDefinitionMissing)]
    [InlineData("missingAffix", LootRollFailureReason.AffixDefinitionsInvalid)]
    public void LootRollRefusalsDrawNothingFromTheStream(string fault, LootRollFailureReason reason)
    {
        // The stream's first NextInt(6) from seed 2 is 4, and the final assertion relies on that
        // to prove the refusal drew nothing.
        var random = new SplitMix64(2);
        var table = fault == "unknownEntry" ? new LootTable(Table.Entries.Append(new LootEntry(new EquipmentDefinitionId("eq.gone"), 1))) : Table;
        // Each case changes one input: an extra entry with an unknown definition, an empty id
        // list, a repeated id, or an affix list without HpAffix.
        var ids = fault == "noIds" ? Array.Empty<OwnedEquipmentId>() : fault == "duplicateIds" ? new[] { Outputs[0], Outputs[0] } : Outputs;
        var affixes = fault == "missingAffix" ? new[] { AgiAffix } : new[] { AgiAffix, HpAffix };

        var result = LootRoller.RollMany(table, Gears, affixes, ids, random);
        Assert.Equal((false, reason), (result.Succeeded, result.FailureReason));
        Assert.Equal(4, random.NextInt(6)); // still the stream's first draw
    }
}
