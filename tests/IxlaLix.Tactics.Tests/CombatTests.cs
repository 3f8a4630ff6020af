/*
 * Tests the combat rules directly on CombatState, built through the Battle, Grid, Unit, Stats, At
 * and Catalog helpers from Fixtures. The Spec and U helpers turn named options into the positional
 * AbilitySpec and unit arguments. Tests play a full battle with enemy turns chosen by
 * EnemyResponsePolicy. They also check the movement and targeting queries, each rejection reason,
 * the damage and healing arithmetic, and the root, silence, sleep and burn riders. Turn order is
 * checked through CurrentActionTime. Most expected values come from the stats given in U and Spec,
 * so a change there moves the numbers asserted below.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxlaLix.Tactics.Combat;
using Xunit;
using static IxlaLix.Tactics.Tests.Fixtures;

namespace IxlaLix.Tactics.Tests;

public class CombatTests
{
    const CombatTeam P = CombatTeam.Player, E = CombatTeam.Enemy;
    const AbilityEffectKind Phys = AbilityEffectKind.PhysicalDamage, Magic = AbilityEffectKind.MagicDamage, Heals = AbilityEffectKind.Heal;
    const AbilityTargetRelation Ally = AbilityTargetRelation.AllyIncludingSelf;

    /// <summary>
    /// Only the effect kind and power, the range, MP cost, target relation, height limit and the
    /// optional riders vary; every other constructor argument is passed as fixed.
    /// </summary>
    static AbilitySpec Spec(string id, int mp, int min, int max, AbilityEffectKind kind, int power, AbilityTargetRelation rel = AbilityTargetRelation.Enemy,
        int? height = null, RootSpec root = null, SilenceSpec silence = null, SleepSpec sleep = null, PeriodicStatusSpec periodic = null,
        InitiativeModifierSpec initiative = null, HealingSuppressionSpec suppress = null, bool removes = false, bool casting = false) =>
        new(id, mp, min, max, rel, height, new EffectSpec(kind, power), 1, suppress, removes, initiative, root, periodic, casting, silence, sleep);

    /// <summary>
    /// Unset stats default to 20 HP, 1 attack, 10 agility and 1 movement. Skills are a
    /// space-separated string; empty entries are dropped, so "" gives a unit no abilities.
    /// </summary>
    static EncounterUnitSnapshot U(string id, CombatTeam team, int x, int z, int hp = 20, int atk = 1, int agi = 10, int mov = 1,
        int mp = 0, int matk = 0, int def = 0, string skills = "") =>
        Unit(id, team, x, z, Stats(hp, mp, atk, matk, def, 0, agi, mov), skills.Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Formats a path or cell set as "x,z" pairs in the query's own order, so assertions also check
    /// that order.
    /// </summary>
    static string Cells(IEnumerable<GridCoordinate> cells) => string.Join(" ", cells.Select(c => $"{c.X},{c.Z}"));

    // ---- A battle from setup to a result, enemy turns by the game's policy ----

    [Fact]
    public void BattleRunsFromSetupToPlayerVictoryUnderEnemyPolicy()
    {
        // Trace: the foe acts first and moves from 4,0 to 2,0 towards the hero. The hero steps to
        // 1,0 and casts Bolt for 10, leaving the foe at 10 HP. The foe hits back for 3 (5 atk - 2
        // def). The hero's basic attack of 10 then ends the battle, leaving the hero at 27 HP and
        // 10 - 3 = 7 MP.
        var state = Battle(Grid(5, 1), true, new[] { Spec("Bolt", 3, 1, 2, Magic, 4, casting: true) },
            U("hero", P, 0, 0, hp: 30, atk: 10, mov: 2, mp: 10, matk: 6, def: 2, skills: "Bolt"), U("foe", E, 4, 0, atk: 5, mov: 2));
        var enemyTurns = new List<EnemyResponseResult>();

        Assert.Equal("foe", state.ActiveUnitId);
        // The three branches cover the foe's turn, the hero's attack once adjacent, and otherwise
        // a step, a cast and an end of turn; each "continue" lets the loop recheck whether the
        // battle is over.
        while (!state.IsCompleted)
        {
            if (state.ActiveUnitId == "foe") { Assert.True(EnemyResponsePolicy.TryResolve(state, out var r)); enemyTurns.Add(r); continue; }
            if (state.CanBasicAttack("hero", "foe")) { Assert.True(state.BasicAttack("hero", "foe").Accepted); continue; }
            Assert.True(state.Move("hero", At(1, 0)).Accepted);
            Assert.Equal(10, state.UseAbility("hero", "Bolt", "foe").Damage); // 6 magic + 4 power
            state.EndTurn("hero", Facing.East, state.ActiveActivationId.Value);
        }

        Assert.Equal(P, state.Result.WinningTeam);
        Assert.Equal(new[] { "foe" }, state.Result.DefeatedUnitIds);
        Assert.Equal("4,0 3,0 2,0", Cells(enemyTurns[0].Move.Path.Coordinates));
        Assert.Equal("hero", enemyTurns[0].PursuedUnitId);
        Assert.Equal(3, enemyTurns[1].Attack.Damage);
        Assert.Equal((27, 7), (state.GetUnit("hero").CurrentHP, state.GetUnit("hero").CurrentMP));
    }

    // ---- Legal moves and targets ----

    /// <summary>5x3 board: wall at (1,1), height-2 cells at (2,1) and (1,2) (e2 on it); u (mov 3, fastest) acts first.</summary>
    static CombatState Skirmish() => Battle(Grid(5, 3, new GridCell(At(1, 1), 0, false, 1), new GridCell(At(2, 1), 2, true, 1), new GridCell(At(1, 2), 2, true, 1)), false,
        new[]
        {
            Spec("Shot", 0, 2, 3, Phys, 1, height: 1), Spec("Mend", 3, 0, 4, Heals, 5, Ally), Spec("Snare", 1, 1, 3, Phys, 0, root: new RootSpec(1)),
            Spec("Big", 9, 1, 3, Magic, 9), Spec("Orphan", 0, 1, 1, Phys, 0),
        },
        U("u", P, 0, 0, atk: 6, agi: 20, mov: 3, mp: 5, def: 1, skills: "Shot Mend Snare Big"), U("a1", P, 4, 2, skills: "Orphan"),
        U("e1", E, 3, 0, hp: 12, def: 1), U("e2", E, 1, 2, hp: 12));

    /// <summary>
    /// From 0,0 with 3 movement, 3,0 is held by e1, 1,1 is a wall, and 2,1 and 1,2 are two levels
    /// up. Those four cells fence in the rest of the board, so only four cells are reachable.
    /// </summary>
    [Fact]
    public void MovementRangeRespectsWallsHeightOccupantsAndAllowance()
    {
        var state = Skirmish();
        var range = MovementQuery.Calculate(state, "u");

        Assert.Equal("1,0 2,0 0,1 0,2", Cells(range.ReachableCoordinates));
        Assert.True(range.TryGetPath(At(0, 2), out var path));
        Assert.Equal(("0,0 0,1 0,2", 2), (Cells(path.Coordinates), path.TotalCost));
        Assert.False(range.IsReachable(At(2, 1)));  // one step too high

        // A refused move returns no path and must not move the unit or use up its move.
        var refused = state.Move("u", At(2, 2));
        Assert.Equal((MoveRejectionReason.DestinationUnreachable, (MovementPath)null), (refused.RejectionReason, refused.Path));
        Assert.Equal((At(0, 0), false), (state.GetUnit("u").Coordinate, state.HasActiveUnitMoved));
    }

    /// <summary>
    /// Shot reaches 2 to 3 steps with a height limit of 1. Of the six in-grid cells at that
    /// distance, the two height-2 cells drop out, leaving four. The wall cell 1,1 still counts as
    /// in range.
    /// </summary>
    [Fact]
    public void AbilityTargetsHonourRangeAndHeightAndBasicAttackNeedsAdjacency()
    {
        var state = Skirmish();
        var query = AbilityTargetQuery.Calculate(state, "u", "Shot");

        Assert.Equal(new[] { "e1" }, query.TargetIds); // e2 is in range but two levels up
        Assert.Equal("2,0 3,0 1,1 0,2", Cells(query.RangeCells));
        // Basic attack needs adjacency, and e1 is three steps away.
        Assert.False(state.CanBasicAttack("u", "e1"));
        Assert.Equal(6, state.UseAbility("u", "Shot", "e1").Damage); // 6 atk + 1 power - 1 def
    }

    // ---- Refusals ----

    [Theory]
    [InlineData("", 1, 0, false, MoveRejectionReason.InvalidUnitId)]
    [InlineData("ghost", 1, 0, false, MoveRejectionReason.UnknownUnit)]
    [InlineData("e1", 4, 0, false, MoveRejectionReason.NotActiveUnit)]
    [InlineData("u", 9, 9, false, MoveRejectionReason.DestinationOutsideGrid)]
    [InlineData("u", 0, 0, false, MoveRejectionReason.SameCoordinate)]
    [InlineData("u", 0, 2, true, MoveRejectionReason.MoveAlreadyUsed)]
    public void MoveRefusalsNameTheirReason(string unit, int x, int z, bool movedBefore, MoveRejectionReason expected)
    {
        var state = Skirmish();
        // Only the MoveAlreadyUsed row moves first, so the second move is the one refused.
        if (movedBefore) Assert.True(state.Move("u", At(1, 0)).Accepted);
        Assert.Equal(expected, state.Move(unit, At(x, z)).RejectionReason);
    }

    [Theory]
    [InlineData("e1", "BasicAttack", "u", AbilityRejectionReason.NotActiveUnit)]
    [InlineData("u", "Nope", "e1", AbilityRejectionReason.UnknownAbility)]
    [InlineData("u", "Orphan", "e1", AbilityRejectionReason.AbilityNotOwned)]
    [InlineData("u", "Snare", "e1", AbilityRejectionReason.DynamicInitiativeRequired)]
    [InlineData("u", "Big", "e1", AbilityRejectionReason.InsufficientMP)]
    [InlineData("u", "Shot", "ghost", AbilityRejectionReason.UnknownTarget)]
    [InlineData("u", "Shot", "a1", AbilityRejectionReason.InvalidTargetRelation)]
    [InlineData("u", "BasicAttack", "e1", AbilityRejectionReason.TargetOutOfRange)]
    [InlineData("u", "Shot", "e2", AbilityRejectionReason.TargetHeightDifferenceExceeded)]
    [InlineData("u", "Mend", "u", AbilityRejectionReason.TargetNotWounded)]
    public void AbilityRefusalsNameTheirReasonAndChangeNothing(string actor, string ability, string target, AbilityRejectionReason expected)
    {
        // Every refusal must leave u's MP at 5, e1's HP at 12 and u as the active unit.
        var state = Skirmish();
        Assert.Equal(expected, state.UseAbility(actor, ability, target).RejectionReason);
        Assert.Equal((5, 12, "u"), (state.GetUnit("u").CurrentMP, state.GetUnit("e1").CurrentHP, state.ActiveUnitId));
    }

    [Fact]
    public void CompletedBattleRefusesEveryCommand()
    {
        // a has 9 attack and b only 5 HP, so the first hit ends the battle and clears the active
        // unit.
        var state = Battle(Grid(3, 1), false, Array.Empty<AbilitySpec>(), U("a", P, 0, 0, atk: 9), U("b", E, 1, 0, hp: 5, agi: 5));
        Assert.True(state.BasicAttack("a", "b").TargetDefeated);

        Assert.Equal((P, (string)null), (state.Result.WinningTeam, state.ActiveUnitId));
        Assert.Equal(MoveRejectionReason.BattleCompleted, state.Move("a", At(2, 0)).RejectionReason);
        Assert.Equal(AttackRejectionReason.BattleCompleted, state.BasicAttack("a", "b").RejectionReason);
        // EndTurn signals a completed battle by throwing, not with a rejection reason.
        Assert.Throws<InvalidOperationException>(() => state.EndTurn("a"));
        Assert.False(EnemyResponsePolicy.TryResolve(state, out _));
    }

    // ---- Damage and healing rules ----

    [Fact]
    public void DamageFloorsAtOneAndHealingCapsAtMissingHp()
    {
        var state = Battle(Grid(3, 1), false, new[] { Spec("Mend", 1, 0, 2, Heals, 20, Ally) },
            U("a", P, 0, 0, hp: 10, atk: 2, agi: 15, mp: 5, matk: 3, skills: "Mend"), U("e", E, 1, 0, hp: 40, atk: 8, def: 9));

        // 2 attack against 9 defence would be negative, so damage is floored at 1.
        Assert.Equal(1, state.BasicAttack("a", "e").Damage);      // 2 atk vs 9 def still hits for 1
        Assert.Equal(8, state.BasicAttack("e", "a").Damage);      // a: 10 -> 2
        // a is at 2 of 10 HP; 3 magic attack plus 20 power is capped at the 8 HP missing.
        var heal = state.UseAbility("a", "Mend", "a");            // 3 + 20 heals only the 8 missing
        Assert.Equal((8, 10), (heal.Healing, heal.TargetRemainingHP));
    }

    // ---- Status riders (dynamic initiative) ----

    [Fact]
    public void RootStopsMovementOnlyForTheTargetsOwnNextActivation()
    {
        // The second Battle argument is true here, as in every status test; in Skirmish, built
        // with false, Snare is refused with DynamicInitiativeRequired.
        var state = Battle(Grid(4, 1), true, new[] { Spec("Snare", 0, 1, 1, Phys, 0, root: new RootSpec(1)) },
            U("a", P, 0, 0, atk: 2, skills: "Snare"), U("b", E, 1, 0, atk: 2, mov: 2));

        Assert.Equal(1, state.UseAbility("a", "Snare", "b").AppliedRootStatus.RemainingOwnActivations);
        state.EndTurn("a");
        // After a's turn ends, b is active and rooted: moving is refused and no cell is reachable.
        Assert.Equal(MoveRejectionReason.Rooted, state.Move("b", At(2, 0)).RejectionReason);
        Assert.Empty(MovementQuery.Calculate(state, "b").ReachableCoordinates);
        Assert.True(state.BasicAttack("b", "a").Accepted);
        state.EndTurn("b");
        // The root lasted one of b's own activations and is gone once that activation ends.
        Assert.Null(state.GetRootStatus("b"));
    }

    [Fact]
    public void SilenceBlocksCastingAbilitiesButNotBasicAttack()
    {
        var state = Battle(Grid(2, 1), true, new[] { Spec("Hush", 0, 1, 1, Phys, 0, silence: new SilenceSpec(1)), Spec("Spell", 0, 1, 1, Magic, 1, casting: true) },
            U("a", P, 0, 0, skills: "Hush"), U("b", E, 1, 0, skills: "Spell"));

        Assert.NotNull(state.UseAbility("a", "Hush", "b").AppliedSilenceStatus);
        state.EndTurn("a");
        // Spell is a casting ability, so silence blocks it; the basic attack below is not blocked.
        Assert.Equal(AbilityRejectionReason.ActorSilenced, state.UseAbility("b", "Spell", "a").RejectionReason);
        Assert.True(state.BasicAttack("b", "a").Accepted);
    }

    [Fact]
    public void SleepBlocksActingUntilDamageWakesAndRecoveryBlocksReSleep()
    {
        // c sits to the right of b with 3 attack so that a real damaging hit is available to wake
        // b.
        var state = Battle(Grid(3, 1), true, new[] { Spec("Lull", 0, 1, 1, Phys, 0, sleep: new SleepSpec(2)) },
            U("a", P, 0, 0, skills: "Lull"), U("b", E, 1, 0, hp: 40), U("c", P, 2, 0, atk: 3));

        Assert.Equal(2, state.UseAbility("a", "Lull", "b").AppliedSleepStatus.RemainingOwnActivations);
        state.EndTurn("a");
        Assert.Equal(AttackRejectionReason.ActorSleeping, state.BasicAttack("b", "a").RejectionReason);
        Assert.Equal(MoveRejectionReason.Sleeping, state.Move("b", At(0, 0)).RejectionReason);
        // b's sleeping activation ends without acting, which leaves c next to act.
        state.EndTurn("b");
        Assert.True(state.UseAbility("c", "BasicAttack", "b").SleepWokenByDirectDamage);
        state.EndTurn("c");
        // Just after being woken, b is in recovery, so a second Lull applies no sleep.
        Assert.True(state.UseAbility("a", "Lull", "b").SleepApplicationSuppressedByRecovery);
        Assert.Null(state.GetSleepStatus("b"));
    }

    [Theory]
    [InlineData(false, 5)]
    [InlineData(true, 2)]
    public void BurnTicksAtTargetActivationEndAndIsCappedOnBosses(bool boss, int tick)
    {
        var ignite = Spec("Ignite", 0, 1, 1, Phys, 0, periodic: new PeriodicStatusSpec(PeriodicStatusKind.Burn));
        var snapshot = new EncounterSnapshot(Grid(2, 1), new[] { U("a", P, 0, 0, skills: "Ignite"), U("b", E, 1, 0, hp: 100) }, Catalog(ignite));
        var state = new CombatState(snapshot, DynamicInitiativeOptions.QaV1, new PeriodicStatusOptions(boss ? new[] { "b" } : Array.Empty<string>()));

        // Ignite does 1 damage (1 attack, 0 power, 0 defence), taking b to 99 HP; the burn tick
        // then takes 5, or 2 for a boss, giving 94 or 97.
        Assert.Equal(1, state.UseAbility("a", "Ignite", "b").AppliedPeriodicStatus.Stacks);
        state.EndTurn("a");
        state.EndTurn("b");
        Assert.Equal(tick, state.LastActivationStatusResult.Ticks.Single().ActualDamage); // 5% of 100, bosses 2%
        Assert.Equal(99 - tick, state.GetUnit("b").CurrentHP);
    }

    // ---- Turn order and enemy policy ----

    [Fact]
    public void DynamicInitiativeLetsTheFasterUnitActMoreOften()
    {
        // f, with 25 agility, acts at times 4000 and 8000 before s, with 10 agility, reaches
        // 10000, so f gets two activations first.
        var state = Battle(Grid(3, 1), true, Array.Empty<AbilitySpec>(), U("f", P, 0, 0, agi: 25), U("s", E, 2, 0));
        var order = new List<(string, long?)>();
        for (int i = 0; i < 3; i++) { order.Add((state.ActiveUnitId, state.CurrentActionTime)); state.EndTurn(state.ActiveUnitId); }
        Assert.Equal(new[] { ("f", (long?)4000), ("f", 8000), ("s", 10000) }, order);
    }

    [Fact]
    public void EnemyPolicyHealsABadlyHurtAllyBeforeAttacking()
    {
        // All three units have agility 10, and a.p is the one active first.
        var state = Battle(Grid(3, 1), true, new[] { Heal },
            U("a.p", P, 1, 0, atk: 12), U("h", E, 0, 0, atk: 3, mp: 6, matk: 4, skills: "Heal"), U("w", E, 2, 0));

        Assert.False(EnemyResponsePolicy.TryResolve(state, out _)); // a Player is active
        // a.p's 12 attack takes w from 20 to 8 HP, which is at most half of its maximum.
        state.BasicAttack("a.p", "w");                               // w: 20 -> 8, at most half
        state.EndTurn("a.p");
        Assert.True(EnemyResponsePolicy.TryResolve(state, out var response));

        // The policy heals w instead of attacking: Healing is 6, no attack result is returned, and
        // w ends at 8 + 6 = 14 HP.
        Assert.Equal(("Heal", "w", 6, (AttackResult)null), (response.Ability.AbilityId, response.ActionTargetUnitId, response.Ability.Healing, response.Attack));
        Assert.Equal(14, state.GetUnit("w").CurrentHP);
    }
}
