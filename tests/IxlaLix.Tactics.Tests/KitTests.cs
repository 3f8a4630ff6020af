/*
 * Tests the alpha character kits. It checks the catalog of 65 kits against their pinned
 * definitions. It checks that the profile library refuses content or balance hashes that differ
 * from its pinned ones. It also checks openings that turn five captured party units into a
 * ten-unit battle. Captures() builds the five-slot party from Party, and a test can swap single
 * slots through its delegate. An opening's witnesses record what each capture resolved to, and
 * ReopenFrozen rebuilds the same battle from them while refusing witnesses that have been changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxlaLix.Tactics.Characters.CombatKits;
using IxlaLix.Tactics.Combat;
using Xunit;

namespace IxlaLix.Tactics.Tests;

public class KitTests
{
    static readonly string[] Party = { "character.alpha.archer.dark", "character.m3.player-melee", "character.legendary.oracle.wind", "character.alpha.priest.fire", "character.alpha.wolf.water" };

    /// <summary>
    /// Slot i gets Guid(i + 1, 0, 0, zeros), revision 1 and 0 XP, except 400 XP in slot 1; when the
    /// delegate returns null, that default is kept.
    /// </summary>
    static AlphaKitCapturedUnit[] Captures(Func<int, AlphaKitCapturedUnit> change = null) =>
        Party.Select((id, slot) => change?.Invoke(slot) ?? new AlphaKitCapturedUnit(slot, new Guid(slot + 1, 0, 0, new byte[8]), id, 1, slot == 1 ? 400 : 0)).ToArray();

    static int[] Vector(CombatStats s) => new[] { s.MaxHP, s.MaxMP, s.PhysicalAttack, s.MagicAttack, s.PhysicalDefense, s.MagicDefense, s.AGI, s.Movement };

    [Fact]
    public void CatalogBuildsAllSixtyFiveKitsBoundToTheirPinnedDefinitions()
    {
        var kits = AlphaCharacterKitCatalog.All;

        Assert.Equal(65, kits.Count);
        // The 65 kits have 130 distinct active ids, and each ability catalog holds three entries
        // including BasicAttack, which fits two actives per kit that no other kit shares.
        Assert.Equal(130, kits.SelectMany(k => k.Actives).Select(a => a.Ability.Id).Distinct().Count());
        Assert.All(kits, kit =>
        {
            var definition = AlphaKitProfileData.Definitions.Single(d => d.Id == kit.DefinitionId);
            Assert.Equal((definition.Revision, definition.SourceSha256), (kit.DefinitionRevision, kit.SourceSha256));
            Assert.Equal(3, kit.CreateAbilityCatalog().Count);
            Assert.Contains("BasicAttack", kit.AbilityIds);
            // Silence blocks exactly the magic (casting) actives, so every non-physical active must require casting.
            Assert.All(kit.Actives, a => Assert.Equal(a.Ability.Effect.Kind != AbilityEffectKind.PhysicalDamage, a.Ability.RequiresCasting));
        });
        // The m3 melee character has no kit, so the required lookup throws rather than returning
        // nothing.
        Assert.Throws<KeyNotFoundException>(() => AlphaCharacterKitCatalog.GetRequired("character.m3.player-melee"));
    }

    [Theory]
    [InlineData("wrong", null)]
    [InlineData(null, "wrong")]
    public void LibraryRefusesUnpinnedContentOrBalance(string content, string balance) =>
        Assert.Throws<ArgumentException>(() => new AlphaKitProfileLibrary(content ?? AlphaKitProfileLibrary.ContentSha256, balance));

    [Fact]
    public void OpeningBuildsTheFiveVersusFiveBattleFromCapturedUnits()
    {
        // A null balance means the library runs without balance data, which UsesBalance must
        // confirm.
        var library = new AlphaKitProfileLibrary(AlphaKitProfileLibrary.ContentSha256, null);
        var opening = library.CreateOpening(Captures());

        Assert.False(library.UsesBalance);
        Assert.Equal((10, true, true), (opening.State.Units.Count, opening.State.UsesDynamicInitiative, opening.State.UsesPeriodicStatuses));
        var archer = opening.Witnesses[0];   // level 1 base + kit passive (+2 MP, +2 attack)
        Assert.Equal(("passive.character.alpha.archer.dark.training", 1), (archer.PassiveId, archer.Level));
        Assert.Equal(new[] { 14, 8, 8, 0, 1, 1, 10, 4 }, Vector(archer.Stats));
        var melee = opening.Witnesses[1];    // no kit: legacy abilities, no passive; 400 XP is level 3
        Assert.Equal(("unit.m2.player-melee", (string)null, 3), (melee.KitId, melee.PassiveId, melee.Level));
        Assert.Equal(new[] { 20, 0, 6, 0, 2, 1, 10, 4 }, Vector(melee.Stats));
        var slot2 = opening.State.GetUnit("qa5.crossroads.player.02.archer");
        Assert.Equal((new GridCoordinate(1, 3), CombatTeam.Player), (slot2.Coordinate, slot2.Team));
        Assert.Equal(new[] { "BasicAttack" }, slot2.AbilityIds);
    }

    [Theory]
    [InlineData("fourUnits")]
    [InlineData("slotOrder")]
    [InlineData("sameInstance")]
    [InlineData("unknownRevision")]
    public void ResolveFiveRefusesCapturesOutsideTheProfile(string fault)
    {
        // Only slot 2 is replaced: slotOrder gives it slot number 3, sameInstance reuses slot 0's
        // Guid, and unknownRevision asks for revision 2; fourUnits keeps every default and drops
        // the last capture.
        var captures = Captures(slot => slot != 2 ? null : fault switch
        {
            "slotOrder" => new AlphaKitCapturedUnit(3, new Guid(3, 0, 0, new byte[8]), Party[2], 1, 0),
            "sameInstance" => new AlphaKitCapturedUnit(2, new Guid(1, 0, 0, new byte[8]), Party[2], 1, 0),
            "unknownRevision" => new AlphaKitCapturedUnit(2, new Guid(3, 0, 0, new byte[8]), Party[2], 2, 0),
            _ => null,
        });
        var library = new AlphaKitProfileLibrary(AlphaKitProfileLibrary.ContentSha256);
        Assert.Throws<ArgumentException>(() => library.ResolveFive(fault == "fourUnits" ? captures.Take(4).ToArray() : captures));
    }

    [Fact]
    public void ReopeningAFrozenOpeningDetectsAChangedWitness()
    {
        var library = new AlphaKitProfileLibrary(AlphaKitProfileLibrary.ContentSha256);
        var original = library.CreateOpening(Captures()).Witnesses;

        // Untouched witnesses must reopen to the same encoded kernel state as a fresh opening from
        // the same captures.
        Assert.Equal(AlphaKitReplaySnapshot.EncodeKernelState(library.CreateOpening(Captures()).State), AlphaKitReplaySnapshot.EncodeKernelState(library.ReopenFrozen(original).State));
        var tampered = original.ToArray();
        var w = tampered[4];
        // Only the fifth witness's level is raised by one, and that alone must make ReopenFrozen
        // refuse.
        tampered[4] = new AlphaKitWitness(w.Capture, w.ActorId, w.SourceSha256, w.KitId, w.PassiveId, w.Level + 1, w.Stats);
        Assert.Throws<ArgumentException>(() => library.ReopenFrozen(tampered));
    }
}
