/*
 * Runs one automatic response for the active unit when that unit is a living Enemy and combat is
 * not finished. The enemy first tries an action from where it stands, preferring a heal for a
 * badly hurt teammate over an attack. Failing that, it picks the nearest living Player, moves to a
 * reachable cell strictly closer to that Player, and tries again. If that also fails, it ends its
 * turn. Ties are broken by ordinal ID or by coordinate, so selection does not depend on listing
 * order. All changes go through CombatState's Move, UseAbility and EndTurn, and a rejected move or
 * ability throws.
 */
using System;

namespace IxlaLix.Tactics.Combat
{
    public static class EnemyResponsePolicy
    {
        /// <summary>
        /// Returns false before changing anything when the policy has nothing to do. A true result
        /// means the policy acted on the state, and result describes what it did.
        /// </summary>
        public static bool TryResolve(
            CombatState state,
            out EnemyResponseResult result)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            result = null;
            CombatUnit active;
            if (state.IsCompleted ||
                !state.TryGetUnit(state.ActiveUnitId, out active) ||
                !active.IsAlive || active.Team != CombatTeam.Enemy)
            {
                return false;
            }

            ActionSelection selection;
            if (TrySelectAction(state, active, out selection))
            {
                // When the enemy acts without moving, the pursued unit is the target only for
                // BasicAttack; other abilities leave it null.
                string attackedUnitId = selection.Ability.Id ==
                    "BasicAttack" ? selection.Target.Id : null;
                result = ResolveAction(
                    state,
                    active,
                    attackedUnitId,
                    null,
                    selection);
                return true;
            }
            // No action was possible from the current cell, so the enemy chases the nearest living
            // Player.
            CombatUnit target = SelectNearestLivingPlayer(state, active.Coordinate);
            // With no living Player to chase, the turn ends at once and the result carries no move
            // or action.
            if (target == null)
            {
                state.EndTurn(active.Id);
                result = new EnemyResponseResult(
                    active.Id,
                    null,
                    null,
                    null,
                    null,
                    true);
                return true;
            }

            MovementRange range = MovementQuery.Calculate(state, active.Id);
            GridCoordinate destination;
            // This returns false when no reachable cell is closer to the target than the current
            // one, and then the enemy does not move.
            bool selected = TrySelectDestination(
                range,
                active.Coordinate,
                target.Coordinate,
                out destination);
            MoveResult move = null;
            if (selected)
            {
                move = state.Move(active.Id, destination);
                // The destination came from the unit's own movement range, so a rejection is
                // treated as an internal error.
                EnsureAccepted(move);
                // This is the second attempt, made from the new cell; if it also fails, the turn
                // ends below with the move still recorded.
                if (TrySelectAction(state, active, out selection))
                {
                    result = ResolveAction(
                        state,
                        active,
                        target.Id,
                        move,
                        selection);
                    return true;
                }
            }

            // This uses the one-argument EndTurn, whereas ResolveAction uses the form that takes
            // facing and activation ID.
            state.EndTurn(active.Id);
            result = new EnemyResponseResult(
                active.Id,
                target.Id,
                move,
                null,
                null,
                true);
            return true;
        }

        private static bool TrySelectAction(
            CombatState state,
            CombatUnit enemy,
            out ActionSelection selection)
        {
            // The || short-circuits, so once a heal is found, offensive abilities are not scanned.
            return TrySelectHealingAction(state, enemy, out selection) ||
                TrySelectOffensiveAction(state, enemy, out selection);
        }

        private static bool TrySelectHealingAction(
            CombatState state,
            CombatUnit enemy,
            out ActionSelection selection)
        {
            selection = default(ActionSelection);
            CombatUnit bestTarget = null;
            AbilitySpec bestAbility = null;
            foreach (CombatUnit candidate in state.Units)
            {
                // Candidates are living units of the enemy's own team, the enemy included, that
                // are hurt and at or below half HP. 50 of 100 qualifies because 100 is not above
                // 100, but 51 of 100 does not. The 2L keeps the doubling from overflowing.
                if (!candidate.IsAlive || candidate.Team != enemy.Team ||
                    candidate.CurrentHP >= candidate.MaxHP ||
                    candidate.CurrentHP * 2L > candidate.MaxHP)
                {
                    continue;
                }
                AbilitySpec ability;
                if (!TrySelectHealForTarget(state, enemy, candidate, out ability))
                {
                    continue;
                }
                // The candidate with the lowest HP fraction wins, with ties going to the ordinally
                // smaller ID.
                if (bestTarget == null || CompareHealth(candidate, bestTarget) < 0)
                {
                    bestTarget = candidate;
                    bestAbility = ability;
                }
            }
            if (bestTarget == null) return false;
            selection = new ActionSelection(bestAbility, bestTarget);
            return true;
        }

        private static bool TrySelectHealForTarget(
            CombatState state,
            CombatUnit enemy,
            CombatUnit target,
            out AbilitySpec selected)
        {
            selected = null;
            foreach (string abilityId in enemy.AbilityIds)
            {
                AbilitySpec ability;
                // Abilities missing from the catalog or not of kind Heal are skipped.
                if (!state.AbilityCatalog.TryGet(abilityId, out ability) ||
                    ability.Effect.Kind != AbilityEffectKind.Heal)
                {
                    continue;
                }
                AbilityTargetQueryResult query = AbilityTargetQuery.Calculate(
                    state,
                    enemy.Id,
                    ability.Id);
                // A heal counts only if its query is valid now and lists this particular target.
                if (!query.IsValid || !ContainsTarget(query, target.Id))
                {
                    continue;
                }
                // A lower EnemyPriority wins, and ties go to the ordinally smaller ability ID.
                if (selected == null || CompareAbility(ability, selected) < 0)
                {
                    selected = ability;
                }
            }
            return selected != null;
        }

        private static bool TrySelectOffensiveAction(
            CombatState state,
            CombatUnit enemy,
            out ActionSelection selection)
        {
            selection = default(ActionSelection);
            AbilitySpec selectedAbility = null;
            CombatUnit selectedTarget = null;
            foreach (string abilityId in enemy.AbilityIds)
            {
                AbilitySpec ability;
                if (!state.AbilityCatalog.TryGet(abilityId, out ability) ||
                    !IsOffensive(ability.Effect.Kind))
                {
                    continue;
                }
                AbilityTargetQueryResult query = AbilityTargetQuery.Calculate(
                    state,
                    enemy.Id,
                    ability.Id);
                if (!query.IsValid) continue;
                foreach (string targetId in query.TargetIds)
                {
                    CombatUnit target;
                    // A target ID that the state cannot find breaks the query's contract, so it
                    // throws.
                    if (!state.TryGetUnit(targetId, out target))
                    {
                        throw new InvalidOperationException(
                            "AbilityTargetQuery returned an unknown target.");
                    }
                    // Pairs are ranked by ability priority, then by the target's distance from the
                    // enemy, then by target ID; of two targets for the same ability at distances 1
                    // and 2, the first is chosen.
                    if (selectedAbility == null ||
                        CompareOffense(
                            ability,
                            target,
                            selectedAbility,
                            selectedTarget,
                            enemy.Coordinate) < 0)
                    {
                        selectedAbility = ability;
                        selectedTarget = target;
                    }
                }
            }
            if (selectedAbility == null) return false;
            selection = new ActionSelection(selectedAbility, selectedTarget);
            return true;
        }

        private static EnemyResponseResult ResolveAction(
            CombatState state,
            CombatUnit enemy,
            string pursuedUnitId,
            MoveResult move,
            ActionSelection action)
        {
            AbilityResult abilityResult = state.UseAbility(
                enemy.Id,
                action.Ability.Id,
                action.Target.Id);
            EnsureAccepted(abilityResult);
            // Under dynamic initiative, this ends the activation explicitly with the enemy's
            // current facing and activation ID. It does so only if combat goes on, the enemy is
            // alive and it is still the active unit.
            if (state.UsesDynamicInitiative &&
                !state.IsCompleted && enemy.IsAlive &&
                StringComparer.Ordinal.Equals(state.ActiveUnitId, enemy.Id))
            {
                state.EndTurn(
                    enemy.Id,
                    enemy.Facing,
                    state.ActiveActivationId.Value);
            }
            string attackedUnitId = null;
            AttackResult attack = null;
            // Only BasicAttack fills the attack-style fields, built from the ability's damage, the
            // target's remaining HP and whether the target was defeated.
            if (action.Ability.Id == "BasicAttack")
            {
                attackedUnitId = action.Target.Id;
                attack = AttackResult.Accept(
                    abilityResult.Damage,
                    abilityResult.TargetRemainingHP,
                    abilityResult.TargetDefeated);
            }
            // EndedTurn is reported as false on this path, even when the activation was ended just
            // above.
            return new EnemyResponseResult(
                enemy.Id,
                pursuedUnitId,
                move,
                action.Target.Id,
                abilityResult,
                attackedUnitId,
                attack,
                false);
        }

        private static int CompareHealth(CombatUnit left, CombatUnit right)
        {
            // Cross-multiplying compares HP fractions without division. 30/100 against 10/20 gives
            // 30*20 = 600 against 10*100 = 1000, so the left unit is the more hurt. Using long
            // keeps the products from overflowing.
            long leftScore = (long)left.CurrentHP * right.MaxHP;
            long rightScore = (long)right.CurrentHP * left.MaxHP;
            if (leftScore == rightScore)
            {
                return StringComparer.Ordinal.Compare(left.Id, right.Id);
            }
            return leftScore.CompareTo(rightScore);
        }

        /// <summary>
        /// Pairs a chosen ability with its target; the default value holds two nulls and is
        /// returned only alongside false.
        /// </summary>
        private readonly struct ActionSelection
        {
            public AbilitySpec Ability { get; }
            public CombatUnit Target { get; }
            public ActionSelection(AbilitySpec ability, CombatUnit target)
            {
                Ability = ability;
                Target = target;
            }
        }

        private static int CompareAbility(AbilitySpec left, AbilitySpec right)
        {
            if (left.EnemyPriority == right.EnemyPriority)
            {
                return StringComparer.Ordinal.Compare(left.Id, right.Id);
            }
            // A lower priority value sorts first and is therefore preferred.
            return left.EnemyPriority.CompareTo(right.EnemyPriority);
        }

        private static int CompareOffense(
            AbilitySpec leftAbility,
            CombatUnit leftTarget,
            AbilitySpec rightAbility,
            CombatUnit rightTarget,
            GridCoordinate origin)
        {
            int abilityComparison = CompareAbility(leftAbility, rightAbility);
            if (abilityComparison != 0) return abilityComparison;
            return CompareTarget(leftTarget, rightTarget, origin);
        }

        private static bool IsOffensive(AbilityEffectKind kind)
        {
            return kind == AbilityEffectKind.PhysicalDamage ||
                kind == AbilityEffectKind.MagicDamage;
        }

        private static bool ContainsTarget(AbilityTargetQueryResult query, string targetId)
        {
            foreach (string value in query.TargetIds)
            {
                if (StringComparer.Ordinal.Equals(value, targetId)) return true;
            }
            return false;
        }

        private static CombatUnit SelectNearestLivingPlayer(
            CombatState state,
            GridCoordinate origin)
        {
            CombatUnit selected = null;
            foreach (CombatUnit unit in state.Units)
            {
                if (!unit.IsAlive || unit.Team != CombatTeam.Player) continue;
                if (selected == null || CompareTarget(unit, selected, origin) < 0)
                {
                    selected = unit;
                }
            }
            return selected;
        }

        private static int CompareTarget(CombatUnit left, CombatUnit right, GridCoordinate origin)
        {
            // Manhattan distance from the origin decides, and ties go to the ordinally smaller ID.
            long leftDistance = Distance(left.Coordinate, origin);
            long rightDistance = Distance(right.Coordinate, origin);
            if (leftDistance == rightDistance)
            {
                return StringComparer.Ordinal.Compare(left.Id, right.Id);
            }
            return leftDistance.CompareTo(rightDistance);
        }

        private static bool TrySelectDestination(
            MovementRange range,
            GridCoordinate origin,
            GridCoordinate target,
            out GridCoordinate selected)
        {
            selected = default(GridCoordinate);
            long originDistance = Distance(origin, target);
            long bestDistance = long.MaxValue;
            int bestCost = int.MaxValue;
            bool found = false;
            foreach (GridCoordinate coordinate in range.ReachableCoordinates)
            {
                long distance = Distance(coordinate, target);
                int cost;
                // Only cells strictly closer to the target than the current cell count, which
                // rules out standing still; cells without a recorded cost are skipped too.
                if (distance >= originDistance || !range.TryGetCost(coordinate, out cost))
                {
                    continue;
                }
                // The choice favours the smallest remaining distance, then the lowest cost, then
                // CompareCoordinate order. With origin (0,0) and target (3,0), reachable (2,0) at
                // cost 2 beats (1,0) at cost 1, because its distance is 1 rather than 2.
                if (!found || distance < bestDistance ||
                    (distance == bestDistance && (cost < bestCost ||
                        (cost == bestCost && CompareCoordinate(coordinate, selected) < 0))))
                {
                    selected = coordinate;
                    bestDistance = distance;
                    bestCost = cost;
                    found = true;
                }
            }
            return found;
        }

        private static int CompareCoordinate(GridCoordinate left, GridCoordinate right)
        {
            // Orders by Z first, then by X.
            if (left.Z == right.Z) return left.X.CompareTo(right.X);
            return left.Z.CompareTo(right.Z);
        }

        private static long Distance(GridCoordinate left, GridCoordinate right)
        {
            // Differences are taken in long so coordinates near the int limits cannot overflow.
            return Math.Abs((long)left.X - right.X) +
                Math.Abs((long)left.Z - right.Z);
        }

        private static void EnsureAccepted(MoveResult move)
        {
            // A rejection means the policy chose an illegal move, so it throws with the state's
            // reason rather than carrying on.
            if (!move.Accepted)
            {
                throw new InvalidOperationException(
                    "Enemy policy submitted a rejected Move: " + move.RejectionReason + ".");
            }
        }

        private static void EnsureAccepted(AbilityResult abilityResult)
        {
            if (!abilityResult.Accepted)
            {
                throw new InvalidOperationException(
                    "Enemy policy submitted a rejected ability: " +
                    abilityResult.RejectionReason + ".");
            }
        }
    }
}
