/*
 * Checks that OwnedEncounterComposer turns an encounter template plus a selection of owned units
 * into a playable snapshot, and that it and CombatKitBinding refuse bad input. Each test builds a
 * fresh template through TemplateWith and composes it against the fixed Party roster and the
 * shared Definitions and Kits from Fixtures. It then either inspects the composed Snapshot and
 * OwnedUnitMap or expects an ArgumentException.
 */
using System;
using System.Linq;
using IxlaLix.Tactics.Characters.Composition;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Progression;
using Xunit;
using static IxlaLix.Tactics.Tests.Fixtures;

namespace IxlaLix.Tactics.Tests;

public class CompositionTests
{
    /// <summary>
    /// Unit A is the caster with no experience but ascension A5, and B is the melee unit with 450
    /// experience, so the two slots test ascension and levelling separately.
    /// </summary>
    static readonly OwnedRoster Party = new(new[]
    {
        new OwnedUnit(A, new CharacterDefinitionId(CasterId), 0, AscensionRank.A5, M3InitialLevelProgression.Create()),
        Owned(B, MeleeId, 450),
    });

    /// <summary>
    /// Player slots carry placeholder stats that composition must overwrite, while e1 keeps its own
    /// stats. Any extra abilities go onto e1 and into the catalog beside the BasicAttack that Unit
    /// and Catalog always add.
    /// </summary>
    static EncounterSnapshot TemplateWith(params AbilitySpec[] extra) => new(Grid(4, 3), new[]
    {
        Unit("p2", CombatTeam.Player, 0, 2, Stats(99, 0, 99, 0, 0, 0, 99, 1)),
        Unit("p1", CombatTeam.Player, 0, 0, Stats(99, 0, 99, 0, 0, 0, 99, 1)),
        Unit("e1", CombatTeam.Enemy, 3, 1, Stats(5, 0, 3, 0, 0, 0, 5, 3), extra.Select(a => a.Id).ToArray()),
    }, Catalog(extra));

    /// <summary>
    /// Flattens stats in the same order as the Fixtures.Stats parameters, so an expected array
    /// reads like a Stats call.
    /// </summary>
    static int[] Vector(CombatStats s) => new[] { s.MaxHP, s.MaxMP, s.PhysicalAttack, s.MagicAttack, s.PhysicalDefense, s.MagicDefense, s.AGI, s.Movement };

    // ---- Owned encounter composition ----

    [Fact]
    public void SelectedOwnedUnitsFillPlayerSlotsInSlotIdOrderWithProjectedStatsAndKitAbilities()
    {
        var composition = OwnedEncounterComposer.Compose(TemplateWith(), new[] { B, A }, Party, Definitions, Kits, M3InitialAscensionModifiers.Create());
        var units = composition.Snapshot.Units.ToDictionary(u => u.Id);

        // Selection order {B, A} fills slots in slot-id order p1 then p2, even though the template
        // lists p2 first.
        Assert.Equal(new[] { ("p1", B), ("p2", A) }, composition.OwnedUnitMap.Entries.Select(e => (e.Key, e.Value)));
        // Only MaxHP and PhysicalAttack differ from the level-one melee row (18 to 20, 6 to 8),
        // and those are the only stats whose growth in Fixtures.Character rises.
        Assert.Equal(new[] { 20, 0, 8, 0, 2, 1, 10, 4 }, Vector(units["p1"].Stats));   // melee at level 3
        // Each value is the level-one caster stat times 1.2 rounded down, for example 14 to 16, 9
        // to 10 and 12 to 14.
        Assert.Equal(new[] { 16, 10, 3, 7, 1, 2, 14, 4 }, Vector(units["p2"].Stats));  // caster at level 1, A5 (+20%)
        Assert.Equal(new[] { "BasicAttack" }, units["p1"].AbilityIds);
        Assert.Equal(new[] { "BasicAttack", "Heal", "MagicBolt" }, units["p2"].AbilityIds);
        Assert.Equal((At(0, 0), At(0, 2)), (units["p1"].StartingCoordinate, units["p2"].StartingCoordinate));
        // Enemy units pass through composition with their template stats untouched.
        Assert.Equal(new[] { 5, 0, 3, 0, 0, 0, 5, 3 }, Vector(units["e1"].Stats));
        // The template catalog held only BasicAttack, so Heal and MagicBolt must have been merged
        // in from the caster's kit.
        Assert.Equal(new[] { "BasicAttack", "Heal", "MagicBolt" }, composition.Snapshot.AbilityCatalog.Abilities.Select(a => a.Id));
    }

    // ---- Refusals ----

    [Theory]
    [InlineData("tooFewSelected")]
    [InlineData("selectedTwice")]
    [InlineData("notInRoster")]
    [InlineData("missingDefinition")]
    [InlineData("missingKit")]
    [InlineData("conflictingAbility")]
    public void CompositionRefusesSelectionsAndContentThatCannotFillTheSlots(string fault)
    {
        var selection = fault switch
        {
            "tooFewSelected" => new[] { A },
            "selectedTwice" => new[] { A, A },
            "notInRoster" => new[] { A, new OwnedUnitId("owned.zz") },
            _ => new[] { A, B },
        };
        // This Heal has the same id as the kit's Heal but a different second argument (1 against
        // 3), so the catalog and the kit disagree on one ability id.
        var template = fault == "conflictingAbility"
            ? TemplateWith(new AbilitySpec("Heal", 1, 0, 3, AbilityTargetRelation.AllyIncludingSelf, 1, new EffectSpec(AbilityEffectKind.Heal, 2), 0))
            : TemplateWith();
        var definitions = Definitions.Where(d => fault != "missingDefinition" || d.Id.Value != CasterId);
        var kits = Kits.Where(k => fault != "missingKit" || k.CombatKitId != "unit.m2.caster-support");

        // ThrowsAny also accepts subclasses such as ArgumentNullException, so each fault may use
        // any argument exception type.
        Assert.ThrowsAny<ArgumentException>(() => OwnedEncounterComposer.Compose(template, selection, Party, definitions, kits, M3InitialAscensionModifiers.Create()));
    }

    [Theory]
    [InlineData("noBasicAttack")]
    [InlineData("alteredBasicAttack")]
    [InlineData("duplicateAbility")]
    public void KitBindingRequiresTheCanonicalBasicAttackAndUniqueAbilities(string fault)
    {
        // Each case breaks one binding rule: no BasicAttack at all, a BasicAttack whose spec
        // differs from AbilitySpec.CreateBasicAttack, or the same ability listed twice.
        var abilities = fault switch
        {
            "noBasicAttack" => new[] { Heal },
            "alteredBasicAttack" => new[] { new AbilitySpec("BasicAttack", 0, 1, 1, AbilityTargetRelation.Enemy, null, new EffectSpec(AbilityEffectKind.PhysicalDamage, 0), 5) },
            _ => new[] { AbilitySpec.CreateBasicAttack(), Heal, Heal },
        };
        Assert.Throws<ArgumentException>(() => new CombatKitBinding("kit", abilities));
    }
}
